/*
 * Round-trips the ATC credential store through the real credentials file under the user's local
 * application data. It checks that the ID is trimmed, that the passphrase is encrypted, that a
 * second save overwrites the first, that the file is deleted, and that a damaged file is
 * tolerated.
 */
using JalreLor;
using Rentatra.Client.Shared;

namespace JalreLor.Tests;

public class CredentialTests
{
    /// <summary>
    /// The tests read and replace this actual file, so they overwrite any credentials the current
    /// user has saved.
    /// </summary>
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentatra", "ATC", "credentials.dat");

    [Fact]
    public void SavedCredentialsLoadBackAndThePassphraseIsNotStoredPlain()
    {
        AtcCredentialStore.Save(" XWY_CTL123456 ", "s3cret-pass");
        Assert.Equal(("XWY_CTL123456", "s3cret-pass"), AtcCredentialStore.Load());
        var stored = File.ReadAllText(FilePath);
        Assert.DoesNotContain("s3cret-pass", stored);
        // The second line of the file holds the passphrase as Dpapi-protected text, so
        // unprotecting it must give the plain value back.
        Assert.Equal("s3cret-pass", Dpapi.Unprotect(stored.Split('\n')[1]));
        AtcCredentialStore.Save("XWY_CTL123456", "other");
        Assert.Equal("other", AtcCredentialStore.Load()!.Value.Password);
    }

    [Fact]
    public void ClearingOrSavingAnEmptyFieldForgetsTheCredentials()
    {
        AtcCredentialStore.Save("XWY_CTL123456", "s3cret-pass");
        AtcCredentialStore.Clear();
        Assert.Null(AtcCredentialStore.Load());
        AtcCredentialStore.Save("XWY_CTL123456", "s3cret-pass");
        AtcCredentialStore.Save("XWY_CTL123456", " ");
        Assert.False(File.Exists(FilePath));
    }

    [Fact]
    public void ACorruptFileLoadsAsNothing()
    {
        AtcCredentialStore.Save("XWY_CTL123456", "s3cret-pass");
        File.WriteAllText(FilePath, "XWY_CTL123456\nnot-base64!\n");
        Assert.Null(AtcCredentialStore.Load());
    }
}
