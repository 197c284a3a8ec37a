/*
 * Walks one fresh account through the cloud sign-in: registering with "password1" throws an
 * exception whose message is "PWNED", while a longer password returns a token. Login gives null
 * for a wrong password and the registered account for the right one, and a reset request is
 * accepted only for the registered address.
 */
using System;
using SolvoZo.Betta.Cloud;
using Xunit;

/// <summary>
/// The account dialog's sign-in (001 OptimusCloudLogin) against the cloud service stand-in, set up
/// as BettaCloudTests says.
/// </summary>
public class BettaCloudLoginTests
{
    [Fact]
    public void AccountRegisteredWithAPasswordSignsInWithItAndMayAskForAReset()
    {
        // A random address on each run keeps the registration from meeting an account made by an
        // earlier run.
        string email = $"{Guid.NewGuid():N}@example.com";
        Assert.Equal("PWNED", Assert.Throws<Exception>(() => OptimusCloud.Register(email, "Ann", "password1")).Message);

        OptimusCloudAccount registered = OptimusCloud.Register(email, "Ann", "correct horse battery");
        Assert.NotNull(registered.Token);

        Assert.Null(OptimusCloud.Login(email, "wrong horse battery"));
        OptimusCloudAccount account = OptimusCloud.Login(email, "correct horse battery");
        Assert.True(account.IsValid);
        Assert.Equal((registered.Id, email, "Ann"), (account.Id, account.Email, account.Name));

        Assert.True(OptimusCloud.ResetPassword(email));
        Assert.False(OptimusCloud.ResetPassword($"{Guid.NewGuid():N}@example.com"));
    }
}
