using EvreNia.Core.Web.EndpointValidation;

// Writes which of the service's endpoints are protected, and by what, to the CSV file given.
var validator = new EndpointValidator();
await validator.SaveResultToCsvAsync(args.Length > 0 ? args[0] : "endpoints.csv", validator.ValidateEndpoints());
