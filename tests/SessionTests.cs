using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class SessionTests
{
    public SessionTests() => Outils.BasesNeuves();

    [Fact]
    public void PremierCompteSeConnecteEtMauvaisMotDePasseRefuse()
    {
        Assert.False(UserService.HasAnyUser());
        UserService.CreerUtilisateur("admin", "Admin Test", "secret1", "Administrateur");

        var u = UserService.Authentifier("admin", "secret1");
        Assert.NotNull(u);
        Assert.True(u!.EstAdministrateur);
        Assert.Null(UserService.Authentifier("admin", "mauvais"));
    }
}
