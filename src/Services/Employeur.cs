/*
 * Holds an employer's identity and contact details as plain settable properties, with empty
 * strings instead of nulls.
 */
namespace SuiviSATD.Services;

internal sealed class Employeur
{
    public long Id { get; set; }
    public string RaisonSociale { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string CodePostal { get; set; } = "";
    public string Commune { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Email { get; set; } = "";
}
