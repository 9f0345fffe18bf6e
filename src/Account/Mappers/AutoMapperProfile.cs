/*
 * AutoMapper maps stored users to UserViewModel and InsertUserViewModel to new users by matching
 * property names.
 */
using AutoMapper;
using EvreNia.Core.Entities;
using EvreNia.Core.Web.Account.Web.ViewModels;

namespace EvreNia.Core.Web.Account.Mappers;

public class AutoMapperProfile : Profile
{
    public AutoMapperProfile()
    {
        CreateMap<ApplicationUser, UserViewModel>();
        CreateMap<InsertUserViewModel, ApplicationUser>();
    }
}
