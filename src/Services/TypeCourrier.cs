namespace SuiviSATD.Services;

/// <summary>
/// Types de courriers générés pour un SATD.
/// </summary>
internal enum TypeCourrier
{
    /// <summary>
    /// Implicit values run 0 to 5; inserting a member renumbers later ones.
    /// </summary>
    TitreExecutoire,
    Autorisation,
    DemandeDdfip,
    AvisDebiteur,
    SatdDetenteur,
    Mainlevee,
}
