/*
 * Checks that a hash from PasswordHasher verifies only the password it was made from, and that
 * Verify returns false instead of throwing when the stored text is not a well-formed hash.
 */
using Norvalix.Core.Security;
using Xunit;

namespace Norvalix.Tests.Core;

public class PasswordHasherTests
{
    [Fact]
    public void Verify_AcceptsOnlyTheHashedPassword_AndFalseOnMalformedHash()
    {
        var hasher = new PasswordHasher();
        var hash = hasher.Hash("Parol-123");

        Assert.True(hasher.Verify("Parol-123", hash));
        Assert.False(hasher.Verify("Parol-124", hash));
        Assert.False(hasher.Verify("Parol-123", "not-a-hash"));
        // This string has the prefix and the dollar separators of a hash, but its fields do not
        // parse, so Verify has to fail on their content and not only on their shape.
        Assert.False(hasher.Verify("Parol-123", "pbkdf2-sha256$x$%%$%%"));
    }
}
