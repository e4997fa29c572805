/*
 * Tests account storage, first-run setup, login, administrator password reset, the shared write
 * lock and main-window navigation, each starting from freshly reset stores. The form tests fill
 * the forms' named text boxes and call their handlers by name. Each form call is wrapped in
 * Dialogues.Repondre, and the assertion compares its result with the exact list of messages the
 * call is expected to raise.
 */
using SuiviSATD.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class SessionTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from the stores reset here;
    /// the first test's HasAnyUser check depends on this.
    /// </summary>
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
        Assert.Null(UserService.Authentifier("inconnu", "secret1"));

        // Once the account is saved as inactive, even the correct password is expected to return
        // null.
        u.Actif = false;
        UserService.Modifier(u);
        Assert.Null(UserService.Authentifier("admin", "secret1"));
    }

    [Fact]
    public void InstallationRefuseLesChampsVidesOuDifferents()
    {
        using var setup = new SetupForm();
        void Saisir(string nom, string id, string mdp, string mdp2)
        {
            Outils.Champ<TextBox>(setup, "_nom").Text = nom;
            Outils.Champ<TextBox>(setup, "_identifiant").Text = id;
            Outils.Champ<TextBox>(setup, "_mdp").Text = mdp;
            Outils.Champ<TextBox>(setup, "_mdp2").Text = mdp2;
        }

        // An identifier made only of spaces is expected to be refused like an empty one.
        Saisir("Admin Test", "  ", "secret1", "secret1");
        Assert.Equal(["Le nom et l'identifiant sont obligatoires."], Dialogues.Repondre(() => Outils.Appeler(setup, "Valider")));
        Saisir("Admin Test", "admin", "secret1", "secret2");
        Assert.Equal(["Les deux mots de passe ne correspondent pas."], Dialogues.Repondre(() => Outils.Appeler(setup, "Valider")));
        // Neither refused attempt may create an account.
        Assert.False(UserService.HasAnyUser());

        Saisir("Admin Test", "admin", "secret1", "secret1");
        // Only matching entries close the form with OK, and the account created from them is
        // expected to be an administrator.
        Dialogues.Repondre(() => Outils.Appeler(setup, "Valider"));
        Assert.Equal(DialogResult.OK, setup.DialogResult);
        Assert.True(UserService.Authentifier("admin", "secret1")!.EstAdministrateur);
    }

    [Fact]
    public void ConnexionAvertitDuChampVideRefuseLeMauvaisMotDePasseEtOuvreLaSession()
    {
        UserService.CreerUtilisateur("admin", "Admin Test", "secret1", UserService.RoleAdmin);
        using var login = new LoginForm();
        var identifiant = Outils.Champ<TextBox>(login, "_identifiant");
        var mdp = Outils.Champ<TextBox>(login, "_mdp");

        identifiant.Text = "admin";
        // The password is still empty here, so the empty-field message is expected rather than the
        // credential error.
        Assert.Equal(["Saisissez votre identifiant et votre mot de passe."], Dialogues.Repondre(() => Outils.Appeler(login, "Connecter")));
        mdp.Text = "mauvais";
        Assert.Equal(["Identifiant ou mot de passe incorrect."], Dialogues.Repondre(() => Outils.Appeler(login, "Connecter")));
        // A failed attempt must leave the session without a user.
        Assert.Null(AppSession.CurrentUser);

        mdp.Text = "secret1";
        Dialogues.Repondre(() => Outils.Appeler(login, "Connecter"));
        Assert.Equal("Admin Test", AppSession.CurrentUser?.NomAffiche);
        Assert.Equal(DialogResult.OK, login.DialogResult);
    }

    [Fact]
    public void MotDePasseOublieReinitialiseSeulementUnAdministrateur()
    {
        UserService.CreerUtilisateur("admin", "Admin", "ancien", UserService.RoleAdmin);
        UserService.CreerUtilisateur("agent", "Agent", "ancien", UserService.RoleUtilisateur);

        // The reset is expected to succeed only for an administrator: the old password stops
        // working, while the agent below keeps "ancien" and changes it through ChangerMotDePasse
        // by Id.
        Assert.True(UserService.ReinitialiserMotDePasseAdmin("admin", "nouveau"));
        Assert.NotNull(UserService.Authentifier("admin", "nouveau"));
        Assert.Null(UserService.Authentifier("admin", "ancien"));

        Assert.False(UserService.ReinitialiserMotDePasseAdmin("agent", "nouveau"));
        var agent = UserService.Authentifier("agent", "ancien");
        Assert.NotNull(agent);

        UserService.ChangerMotDePasse(agent!.Id, "change");
        Assert.NotNull(UserService.Authentifier("agent", "change"));
    }

    [Fact]
    public void SecondVerrouRefuseNommeLeTitulaireEtPasseLaFenetreEnLectureSeule()
    {
        // Both locks target the same file, so Bob's request is refused and reports Alice as
        // holder; the using declarations dispose both locks even if an assertion fails.
        using var premier = WriteLock.TryAcquire(AppSession.LockFilePath, "Alice");
        using var second = WriteLock.TryAcquire(AppSession.LockFilePath, "Bob");
        Assert.True(premier.IsHeld);
        Assert.False(second.IsHeld);
        Assert.Equal("Alice", second.HolderName);

        // With the refused lock in the session, new views are expected to open read-only; it is
        // reset to null afterwards so later tests start without it.
        AppSession.Lock = second;
        using var fenetre = new MainForm();
        Assert.Contains(Outils.Tous(fenetre), c => c.Text == "●  Lecture seule — utilisé par Alice");
        using var liste = new SatdListView();
        Assert.False(Outils.Champ<Button>(liste, "_boutonNouvelle").Enabled);
        Assert.False(Outils.Champ<Button>(liste, "_boutonManuelle").Enabled);
        AppSession.Lock = null;

        // Disposing Alice's lock is expected to free the file so Bob can take it.
        premier.Dispose();
        using var troisieme = WriteLock.TryAcquire(AppSession.LockFilePath, "Bob");
        Assert.True(troisieme.IsHeld);
    }

    [Fact]
    public void FenetrePrincipaleOuvreChacuneDesHuitVues()
    {
        UserService.CreerUtilisateur("admin", "Admin Test", "secret1", UserService.RoleAdmin);
        AppSession.CurrentUser = UserService.Authentifier("admin", "secret1");
        // Called before the window is built, since the badge asserted below is expected to show
        // writer mode.
        Outils.Redacteur();

        using var fenetre = new MainForm();
        fenetre.Show();
        Assert.Contains(Outils.Tous(fenetre), c => c.Text == "●  Mode rédacteur");
        Assert.Contains(Outils.Tous(fenetre), c => c.Text == "Connecté : Admin Test  (administrateur)");
        var boutons = Outils.Champ<List<Button>>(fenetre, "_navButtons");
        var contenu = Outils.Champ<Panel>(fenetre, "_content");
        // Order must match the navigation buttons index by index; the count check below catches a
        // missing or extra button.
        Type[] vues = [typeof(TableauDeBordView), typeof(SatdListView), typeof(RapportView), typeof(ImportView),
            typeof(ElevesSansResponsableView), typeof(EmployeursView), typeof(ReglagesView), typeof(AideView)];
        Assert.Equal(vues.Length, boutons.Count);
        // Each click must leave exactly one control in the content panel, of the type at the same
        // index.
        for (int i = vues.Length - 1; i >= 0; i--)
        {
            boutons[i].PerformClick();
            Assert.IsType(vues[i], Assert.Single(contenu.Controls.Cast<Control>()));
            // L'onglet des comptes n'est montré qu'à un administrateur.
            if (vues[i] == typeof(ReglagesView)) Assert.Contains(Outils.Tous(contenu), c => c.Text == "Utilisateurs");
        }
    }
}
