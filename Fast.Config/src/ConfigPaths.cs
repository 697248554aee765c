using System;
using System.IO;

namespace Fast.Config;

/// <summary>
/// Canonical location for the shared, user-facing Fast configuration (theme / layout /
/// language workbooks).
///
/// The config lives in <c>Public Documents\Fast\Config</c>. It is visible and discoverable,
/// and it is shared by every application that uses Fast. It is deliberately per *machine*,
/// not per user. The per-user part (which theme, language and layout is selected) lives in
/// the JSON settings.
/// </summary>
public static class ConfigPaths
{
    /// <summary>The shared base config folder: <c>Public Documents\Fast\Config</c>.</summary>
    public static string PublicConfigDirectory => ForApplication("Fast");

    /// <summary>
    /// The config folder for an application: <c>Public Documents\&lt;appName&gt;\Config</c>.
    /// A blank name falls back to "Fast".
    /// </summary>
    public static string ForApplication(string applicationName)
    {
        // Null, empty or all-whitespace names all map to the shared "Fast" folder, so a blank name
        // never yields a path directly under Public Documents.
        if (string.IsNullOrWhiteSpace(applicationName)) applicationName = "Fast";
        // Trimming keeps " App " and "App" in the same folder. CommonDocuments is machine-wide, so
        // every user of every app with the same name shares this directory.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
            applicationName.Trim(),
            "Config");
    }

}
