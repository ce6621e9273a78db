/*
 * Checks two platform helpers. One is the static culture switch in L, which chooses between a
 * Romanian string and an English one. The other is UpdateUserPolicy, called on a substituted
 * IUserManager.
 */
using AccessLog.Localization;
using AccessLog.Platform;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Users;
using NSubstitute;
using Xunit;

namespace AccessLog.Tests;

public class PlatformTests
{
    [Fact]
    public void Romanian_for_an_empty_or_ro_culture_English_otherwise()
    {
        // L keeps its culture in static state, so the finally block restores en-US for the tests
        // that follow.
        try
        {
            // Null and blank cultures count as Romanian, as ro-RO does. en-US and fr do not.
            L.UseCulture(null);
            Assert.Equal("ro", L.T("ro", "en"));
            L.UseCulture(" ");
            Assert.True(L.IsRomanian);
            L.UseCulture("ro-RO");
            Assert.True(L.IsRomanian);
            L.UseCulture("en-US");
            Assert.Equal("en", L.T("ro", "en"));
            L.UseCulture("fr");
            Assert.False(L.IsRomanian);
        }
        finally
        {
            L.UseCulture("en-US");
        }
    }

    [Fact]
    public void UpdateUserPolicy_keeps_the_current_provider_ids()
    {
        var users = Substitute.For<IUserManager>();
        var user = new User("maria", "DefaultAuthenticationProvider", "DefaultPasswordResetProvider");
        users.GetUserById(user.Id).Returns(user);
        users.GetUserDto(user, null).Returns(new UserDto { Policy = new UserPolicy { AuthenticationProviderId = "auth", PasswordResetProviderId = "reset" } });

        // The new policy arrives with null provider ids. The helper has to fill them from the
        // user's current DTO policy before calling UpdatePolicyAsync.
        users.UpdateUserPolicy(user.Id, new UserPolicy { IsAdministrator = true, AuthenticationProviderId = null!, PasswordResetProviderId = null! });

        users.Received().UpdatePolicyAsync(user.Id, Arg.Is<UserPolicy>(p => p.IsAdministrator && p.AuthenticationProviderId == "auth" && p.PasswordResetProviderId == "reset"));
    }
}
