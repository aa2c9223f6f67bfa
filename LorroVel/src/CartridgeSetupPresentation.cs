/*
 * Supplies the Danish user-facing text for the Cartridge setup flow, keyed by step, folder, folder
 * choice and feature. The snapshot record carries the setup state, a list of profiles with a total
 * count and an offset, and a suggested player root folder. Question and Explanation fall back to a
 * completion text for any unrecognised step, while FolderName and FeatureName throw
 * ArgumentException on unknown ids.
 */
namespace LorroVel;

public sealed record CartridgeSetupSnapshot(
    CartridgeSetupState State,
    IReadOnlyList<CartridgeProfile> Profiles,
    int TotalProfiles,
    int ProfileOffset,
    string SuggestedPlayerRoot);

public static class CartridgeSetupPresentation
{
    public static string Question(string step) => step switch
    {
        "packages" => "Hvor vil du gemme hentede spilfiler?",
        "games" => "Hvor ligger dine allerede installerede spil?",
        "players" => "Hvor vil du gemme dine profiler og gemte spil?",
        "profile" => "Hvem spiller?",
        "features" => "Vil du tilføje en funktion?",
        _ => "Dine valg er gemt"
    };

    public static string Explanation(string step) => step switch
    {
        "packages" => "Vælg en mappe på denne pc, en ekstern disk eller et netværksdrev. Du kan tilføje filer senere.",
        "games" => "Vælg en eksisterende spilmappe. Spil installeres manuelt uden for Cartridge.",
        "players" when RalnodorInstallation.Current.IsAlpha =>
            "Alpha bruger egne lokale testdata. Spil kræver en separat testprofil med verificerede saves; ukendte eller delte Prod-saves blokerer start.",
        "players" => "Her ligger dine profiler, indstillinger og aktuelle gennemspilninger. Spillets aktive saves håndteres automatisk. USB-backup vælges separat senere.",
        "profile" => "Vælg en bevaret profil, eller opret en profil med dit navn. Du behøver ingen konto eller adgangskode.",
        "features" => "Basis er klar uden tilvalg. Sofa, Butik, Cartridge Hub og Home Assistant kan vælges uafhængigt og tilføjes senere.",
        _ => "Cartridge genstartes kontrolleret, før spillerdata og valgte funktioner aktiveres. Dine tidligere filer bevares."
    };

    public static string FolderName(string id) => id switch
    {
        "packages" => "Hentede spilfiler",
        "games" => "Eksisterende spil",
        "players" => "Spillerdata",
        "device" => "På denne pc",
        _ => throw new ArgumentException("Ukendt placering.")
    };

    /// <summary>
    /// Mode is checked before Access, so "pending", "later" and "unselected" win whatever Access
    /// holds. Any other mode shows "write" or "read" as checked access, and every remaining case
    /// says access is checked on use.
    /// </summary>
    public static string FolderStatus(CartridgeFolderChoice choice) => choice.Mode switch
    {
        "pending" => "Midlertidigt utilgængelig · tilslut mappen og prøv igen",
        "later" => "Tilføjes senere",
        "unselected" => "Kræver opsætning",
        _ when choice.Access == "write" => "Skriveadgang kontrolleret",
        _ when choice.Access == "read" => "Læsning kontrolleret",
        _ => "Gemt valg · adgang kontrolleres ved brug"
    };

    public static string FeatureName(string id) => id switch
    {
        "sofa" => "Sofa",
        "store" => "Butik",
        "sharing" => "Cartridge Hub",
        "home-assistant" => "Home Assistant",
        _ => throw new ArgumentException("Ukendt funktion.")
    };
}
