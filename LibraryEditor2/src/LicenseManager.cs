using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using LibraryEditor2.Core.Licensing;

namespace LibraryEditor2;

/// <summary>Reads, validates and stores the trial/company license for LibraryEditor2.
/// Two storage places – the common application data folder and the roaming application
/// data folder – because either one may be write-protected on some installations;
/// the valid one with the later issue date wins.</summary>
public static class LicenseManager
{
   /// <summary>Registry key under which the install date is kept.</summary>
   private const string RegKey = @"SOFTWARE\Lanraren BV\LibraryEditor2";
   public const string FileName = "license.lic";

   public static string ProgramDataDir => Path.Combine(System.Environment.GetFolderPath(
      System.Environment.SpecialFolder.CommonApplicationData), "Lanraren", "LibraryEditor2");

   public static string AppDataDir => Path.Combine(System.Environment.GetFolderPath(
      System.Environment.SpecialFolder.ApplicationData), "Lanraren", "LibraryEditor2");

   /// <summary>The date from which the trial counts.</summary>
   public static System.DateTime InstallDate { get; private set; } = System.DateTime.Today;
   public static LicenseFile? License { get; private set; }
   public static string? LicensePath { get; private set; }
   public static string? LoadError { get; private set; }

   /// <summary>Raised after <see cref="Load"/> when the license state may have changed.</summary>
   public static event System.Action? Changed;

   public static int DaysLeft => LicensePolicy.DaysLeft(InstallDate, System.DateTime.Today);
   public static bool IsLicensed => License != null;
   public static bool CanEdit => LicensePolicy.CanEdit(IsLicensed, DaysLeft);
   public static bool CanWrite(int count) => LicensePolicy.CanWrite(IsLicensed, DaysLeft, count);
   public static string Status => LicensePolicy.Status(License, DaysLeft);

   public static void Load()
   {
      InstallDate = FindInstallDate();
      License = null;
      LicensePath = null;
      LoadError = null;
      foreach (var dir in new[] { ProgramDataDir, AppDataDir })
      {
         var path = Path.Combine(dir, FileName);
         if (!File.Exists(path))
            continue;
         try
         {
            var lic = LicenseFile.Load(path);
            var error = lic.Validate(System.DateTime.Today, null);
            if (error != null)
            {
               // Only the first rejection is kept; later bad files do not overwrite it.
               LoadError ??= path + ": " + error;
               continue;
            }
            // A missing issue date counts as the earliest possible, and a tie keeps the file found
            // first, so the common data folder wins over the roaming one.
            if (License == null || ((lic.Issued ?? System.DateTime.MinValue)
                  > (License.Issued ?? System.DateTime.MinValue)))
            {
               License = lic;
               LicensePath = path;
            }
         }
         catch (System.Exception ex)
         {
            LoadError ??= path + ": " + ex.Message;
         }
      }
      if (License != null)
         LoadError = null;           // a valid file wins over an invalid one found elsewhere
      Changed?.Invoke();
   }

   /// <summary>Copies a user-chosen .lic file into the first writable storage place (replacing any
   /// previous license) after validating it. Returns null on success, otherwise a message.</summary>
   public static string? Import(string source)
   {
      byte[] data;
      LicenseFile lic;
      try
      {
         // The raw bytes are kept so the stored copy is exactly the file that was checked.
         data = File.ReadAllBytes(source);
         lic = LicenseFile.Load(data);
      }
      catch (System.Exception ex)
      {
         return "Cannot read the license file: " + ex.Message;
      }
      var error = lic.Validate(System.DateTime.Today, null);
      if (error != null)
         return error;                // reject a license that is not valid right now
      string? error2 = null;
      foreach (var dir in new[] { ProgramDataDir, AppDataDir })
      {
         try
         {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, FileName), data);
            // A success clears the message left by a failed earlier place.
            error2 = null;
         }
         catch (System.Exception ex) when (ex is System.UnauthorizedAccessException or System.IO.IOException)
         {
            error2 = ex.Message;       // try the other place ...
            continue;
         }
         break;                       // ... and stop as soon as one place worked
      }
      if (error2 != null)
         return "Cannot store the license file: " + error2;
      // Load re-reads both places, refreshes the state and raises Changed.
      Load();
      return null;
   }

   /// <summary>Earliest of the install dates found in every place we keep one; the key in
   /// HKLM can survive an uninstall, so a reinstall cannot reset the trial period.</summary>
   private static System.DateTime FindInstallDate()
   {
      var dates = new List<System.DateTime>();
      void Take(string? s)
      {
         // Dates after today are dropped, so a future value cannot push the trial start forward;
         // Trim allows a trailing newline in the file.
         if (s != null && LicenseFile.ParseDate(s.Trim()) is System.DateTime d && d <= System.DateTime.Today)
            dates.Add(d);
      }
      // The key may sit in either registry view, so both are read.
      foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
      {
         try
         {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(RegKey);
            Take(key?.GetValue("InstallDate") as string);
         }
         catch { }
      }
      try
      {
         var file = Path.Combine(ProgramDataDir, "install.dat");
         if (File.Exists(file))
            Take(File.ReadAllText(file));
      }
      catch { }
      try
      {
         using var key = Registry.CurrentUser.CreateSubKey(RegKey);
         // The per-user date is written on the first run, so after that one date always exists
         // while the registry is writable.
         if (key.GetValue("FirstRun") is not string s)
            key.SetValue("FirstRun", s = System.DateTime.Today.ToString("yyyy-MM-dd"));
         Take(s);
      }
      catch { }
      // Earliest wins: with dates 2024-03-01 and 2024-05-10, the trial counts from 2024-03-01.
      // With nothing readable, the trial starts today.
      return dates.Count > 0 ? dates.Min() : System.DateTime.Today;
   }

   /// <summary>Human-readable description of the license state.</summary>
   public static string Details()
   {
      if (License is LicenseFile lic)
      {
         // The Windows user line is added only for a personal license whose user name differs from
         // the current one, ignoring case.
         var who = lic.IsCompany || lic.User.Length == 0 ? "" :
            lic.User.Equals(System.Environment.UserName, System.StringComparison.OrdinalIgnoreCase) ? "" :
            "\n(Windows user: " + System.Environment.UserName + ")";
         return $"{lic.TitleText}\n\n{lic.Describe()}\n\nFile: {LicensePath}{who}";
      }
      return $"{Status}\n\nInstalled: {InstallDate:yyyy-MM-dd}; grace period 30 days.\n" +
             "Without a license, Save and Export are limited to 50 compounds; " +
             "after the grace period the libraries are view-only.\n\n" +
             "Use Help > Import license... to install a license file (.lic) from Lanraren BV (www.vendor.example)." +
             (LoadError != null ? "\n\nRejected license file: " + LoadError : "");
   }
}
