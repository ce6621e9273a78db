/*
 * Static helpers that give the plugin user name, policy, configuration and account operations on
 * top of IUserManager. Reads go through the user DTO and fall back to empty policy or
 * configuration objects when the DTO has none. Writes are forwarded by user id, and the
 * synchronous helpers block on the async manager calls until they finish. Policy writes and user
 * creation fill null provider ids from the user's stored policy before saving.
 */
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Users;

namespace AccessLog.Platform;

/// <summary>
/// Adapts the Jellyfin 10.11 user model (Jellyfin.Database entities plus UserDto)
/// to the 10.10-style Entities.User / User.Policy / User.Configuration surface
/// the plugin codes against.
/// </summary>
public static class JellyfinUserCompat
{
    /// <summary>
    /// The user name comes from the entity's Username.
    /// </summary>
    public static string get_Name(User user) => user.Username;

    // The entity no longer carries creation metadata.
    public static DateTimeOffset get_DateCreated(User user) => DateTimeOffset.MinValue;

    public static IEnumerable<User> get_Users(IUserManager users) => users.GetUsers();

    /// <summary>
    /// A null Policy on the DTO yields a default UserPolicy instead of null, so callers can read
    /// fields without null checks.
    /// </summary>
    public static UserPolicy GetUserPolicy(this IUserManager users, User user)
        => users.GetUserDto(user).Policy ?? new UserPolicy();

    public static UserConfiguration GetUserConfiguration(this IUserManager users, User user)
        => users.GetUserDto(user).Configuration ?? new UserConfiguration();

    public static void UpdateUserPolicy(this IUserManager users, Guid userId, UserPolicy policy)
    {
        // Provider ids are taken from the stored policy only when at least one is null or empty.
        // Only null ids are replaced, and if the user id is not found they stay null.
        if (string.IsNullOrEmpty(policy.AuthenticationProviderId) || string.IsNullOrEmpty(policy.PasswordResetProviderId))
        {
            var current = users.GetUserById(userId) is { } existing ? users.GetUserPolicy(existing) : null;
            policy.AuthenticationProviderId ??= current?.AuthenticationProviderId;
            policy.PasswordResetProviderId ??= current?.PasswordResetProviderId;
        }

        // Blocks the calling thread until the async update completes.
        users.UpdatePolicyAsync(userId, policy).GetAwaiter().GetResult();
    }

    public static void UpdateConfiguration(this IUserManager users, User user, UserConfiguration configuration)
        => users.UpdateConfigurationAsync(user.Id, configuration).GetAwaiter().GetResult();

    /// <summary>
    /// The account is created first so the manager can assign its default provider ids. Those ids
    /// fill any the caller left null, and then the caller's policy is saved.
    /// </summary>
    public static async Task<User> CreateUser(this IUserManager users, string name, UserPolicy policy)
    {
        var user = await users.CreateUserAsync(name).ConfigureAwait(false);
        var defaults = users.GetUserPolicy(user);
        policy.AuthenticationProviderId ??= defaults.AuthenticationProviderId;
        policy.PasswordResetProviderId ??= defaults.PasswordResetProviderId;
        await users.UpdatePolicyAsync(user.Id, policy).ConfigureAwait(false);
        // Re-read so the DTO reflects the new policy.
        return users.GetUserById(user.Id) ?? user;
    }

    public static Task ChangePassword(this IUserManager users, User user, string password)
        => users.ChangePassword(user.Id, password);

    public static Task DeleteUser(this IUserManager users, User user)
        => users.DeleteUserAsync(user.Id);
}
