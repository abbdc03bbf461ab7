/*
 * Calls AzureADManager in process against the seeded directory. It covers user lookup and mapping,
 * search, direct reports, groups with their nested users, and role checks. Each test gets its own
 * manager, because xunit creates a new class instance per test, and that manager is built with a
 * NullCache under a class-specific prefix.
 */
using System;
using System.Linq;
using DordeVio.Caching;
using DordeVio.Integration.Managers;
using Xunit;

namespace DordeVio.Tests
{
    /// <summary>
    /// AzureADManager through AzureADService against the Azure AD Graph stand-in (tests/seed.json).
    /// scripts/test.sh runs this class on its own: under Mono, once a test has touched HttpRuntime,
    /// WebConfigurationManager reads no appSettings in xunit's app domain.
    /// </summary>
    public class AzureADTests
    {
        /// <summary>
        /// Fixed ids that must match the seeded directory entries.
        /// </summary>
        private static readonly Guid annId = new Guid("a0a0a0a0-0000-0000-0000-000000000001");
        private static readonly Guid courseAdminsId = new Guid("9a000000-0000-0000-0000-000000000001");
        private readonly AzureADManager manager = new AzureADManager(LoggerManager.Instance, new NullCache("AzureADTests_"));

        [Fact]
        public void UsersAreMappedFromTheDirectory()
        {
            // Requests pass either CacheDuration.None or Short. The assertions are the same either
            // way.
            var bob = manager.GetUser("bob@contoso.example", CacheDuration.None);
            Assert.Equal(new Guid("b0b0b0b0-0000-0000-0000-000000000002"), bob.Id);
            Assert.Equal("bob@home.example", bob.Email);
            Assert.Equal("HR", bob.Department);
            Assert.True(bob.Enabled);
            // An unknown principal name gives null rather than an exception.
            Assert.Null(manager.GetUser("nobody@contoso.example", CacheDuration.None));

            // Searching for "Ca" must return exactly one principal.
            Assert.Equal(new[] { "carl@contoso.example" }, manager.SearchUsers("Ca", CacheDuration.Short).Select(u => u.PrincipalName));
            // The reports are sorted before comparing, so the directory's order does not matter.
            Assert.Equal(new[] { "Bob", "Carl" }, manager.GetDirectReports(annId, CacheDuration.Short).Select(u => u.displayName).OrderBy(n => n));
        }

        [Fact]
        public void GroupsCarryTheirNestedUsersAndRoles()
        {
            // A lookup by the partial name "Course" resolves to the group with courseAdminsId.
            var group = manager.GetGroupWithUsers("Course", CacheDuration.None);
            Assert.Equal(courseAdminsId, group.Id);
            // The expected members include users reached through nested groups, as the test name
            // states.
            Assert.Equal(new[] { "ann@contoso.example", "carl@contoso.example" }, group.Users.Select(u => u.PrincipalName).OrderBy(n => n));

            Assert.True(manager.UserIsInRole("ann@contoso.example", courseAdminsId));
            Assert.False(manager.UserIsInRole("bob@contoso.example", courseAdminsId));
        }
    }
}
