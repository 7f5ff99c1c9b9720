/*
 * Drives MainWindowViewModel through commands and settings without a window: a fake ShowDialog
 * plays the identity dialog, the import command reads config files written to the client program's
 * global and per-user locations, and saved options are checked on a second view model after
 * Settings.Default.Reload. Each test cleans up the shared files and settings in finally; the
 * Program Files folder must already exist, as it is not created here.
 */
using System;
using System.IO;
using Telrovik.BusinessObjects.Business.Kostenart;
using Telrovik.Rundungen.Properties;
using Xunit;

namespace Telrovik.Rundungen.Tests
{
    public class MainWindowViewModelTests
    {
        // plays the part of the window that MainWindow opens for IdentitySettings
        private static Func<object, bool?> Dialog(Action<IdentitySettings> user) => dataContext =>
        {
            var identitySettings = (IdentitySettings) dataContext;
            bool? dialogResult = null;
            identitySettings.CloseDialog = result => dialogResult = result;
            user(identitySettings);
            return dialogResult;
        };

        [Fact]
        public void IdentitySettingsCommandHandsTheConfirmedChoiceOn()
        {
            var viewModel = new MainWindowViewModel();

            // First round: pick SPN, enter it and confirm through DefaultCommand; the view model
            // should adopt it and leave UpnIdentity null.
            viewModel.ShowDialog = Dialog(s =>
            {
                s.HasSpnIdentity = true;
                s.SpnIdentity = "HTTP/telrovik";
                s.DefaultCommand.Execute(null);
            });
            viewModel.IdentitySettingsCommand.Execute(null);
            Assert.Equal("HTTP/telrovik", viewModel.SpnIdentity);
            Assert.Null(viewModel.UpnIdentity);

            // Second round never confirms, so the dialog returns null and the earlier SPN must
            // stay untouched.
            viewModel.ShowDialog = Dialog(s =>
            {
                s.HasUpnIdentity = true;
                s.UpnIdentity = "admin@firma.de";
            });
            viewModel.IdentitySettingsCommand.Execute(null);
            Assert.Equal("HTTP/telrovik", viewModel.SpnIdentity);
            Assert.Null(viewModel.UpnIdentity);

            // Third round confirms UPN, which must also clear the stored SPN, as the choices are
            // exclusive.
            viewModel.ShowDialog = Dialog(s =>
            {
                s.HasUpnIdentity = true;
                s.UpnIdentity = "admin@firma.de";
                s.DefaultCommand.Execute(null);
            });
            viewModel.IdentitySettingsCommand.Execute(null);
            Assert.Null(viewModel.SpnIdentity);
            Assert.Equal("admin@firma.de", viewModel.UpnIdentity);
        }

        [Fact]
        public void ImportConnectionDataReadsTheTelrovikConfigsAndTheLocalUrlWins()
        {
            var version = typeof(KostenartDto).Assembly.GetName().Version;
            var localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ELNERO_Systemhaus_GmbH\\telroVik.exe_StrongName_zkv2ipwujfgtsh0oeicsra5jzmorvyap");
            var localPath = Path.Combine(localFolder, $"{version.Major}.{version.Minor}.0.0", "user.config");
            var globalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "telroVik\\Client\\telroVik.exe.config");
            const string settings = "<Telrovik.Client.Properties.Settings>{0}</Telrovik.Client.Properties.Settings>";
            const string setting = "<setting name=\"{0}\"><value>{1}</value></setting>";
            var viewModel = new MainWindowViewModel();
            try
            {
                // The global file holds the URL as a user setting and both identities as
                // application settings, so the import must read both sections.
                File.WriteAllText(globalPath, "<configuration><userSettings>"
                    + String.Format(settings, String.Format(setting, "URL", "https://global:8443/telrovik"))
                    + "</userSettings><applicationSettings>"
                    + String.Format(settings, String.Format(setting, "SpnIdentity", "HTTP/telrovik") + String.Format(setting, "UpnIdentity", "admin@firma.de"))
                    + "</applicationSettings></configuration>");
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                // An empty local settings section gives no local URL, so the global URL should be
                // taken.
                File.WriteAllText(localPath, "<configuration><userSettings>" + String.Format(settings, "") + "</userSettings></configuration>");

                viewModel.ImportConnectionDataFromTelrovikCommand.Execute(null);
                Assert.Equal("https://global:8443/telrovik", viewModel.ServiceUrl);
                Assert.Equal("HTTP/telrovik", viewModel.SpnIdentity);
                Assert.Equal("admin@firma.de", viewModel.UpnIdentity);

                // Now the local file has its own URL, which must win while the identities still
                // come from the global file.
                File.WriteAllText(localPath, "<configuration><userSettings>"
                    + String.Format(settings, String.Format(setting, "URL", "https://local:8443/telrovik"))
                    + "</userSettings></configuration>");
                viewModel.ImportConnectionDataFromTelrovikCommand.Execute(null);
                Assert.Equal("https://local:8443/telrovik", viewModel.ServiceUrl);
                Assert.Equal("HTTP/telrovik", viewModel.SpnIdentity);
            }
            finally
            {
                // Removes both files even after a failed assertion; the final check relies on
                // their absence.
                File.Delete(globalPath);
                if (Directory.Exists(localFolder))
                    Directory.Delete(localFolder, true);
            }

            // With no files left, the import must reset all three values to null rather than keep
            // the old ones.
            viewModel.ImportConnectionDataFromTelrovikCommand.Execute(null);
            Assert.Null(viewModel.ServiceUrl);
            Assert.Null(viewModel.SpnIdentity);
            Assert.Null(viewModel.UpnIdentity);
        }

        [Fact]
        public void OptionsAndServerIdentityAreSavedAndReadBackAtTheNextStart()
        {
            // Works on the shared Settings.Default; Reset in finally restores the declared
            // defaults for later tests and runs.
            try
            {
                Settings.Default.ServiceUrl = "https://telrovik:8443/telrovik";
                Settings.Default.SpnIdentity = "HTTP/telrovik";
                Settings.Default.UpnIdentity = "admin@firma.de";
                // The URL and identities were assigned without Save, and Reload rereads stored
                // values, so they and both options survive only if the view model's option setters
                // save the settings.
                var viewModel = new MainWindowViewModel { IsTarget1000 = true, IsBasisForecast = true };
                Settings.Default.Reload();

                var next = new MainWindowViewModel();
                Assert.True(next.IsTarget1000);
                Assert.False(next.IsTarget100);
                Assert.True(next.IsBasisForecast);
                Assert.False(next.IsBasisPlan);
                Assert.Equal("HTTP/telrovik", next.SpnIdentity);
                Assert.Equal("admin@firma.de", next.UpnIdentity);
            }
            finally
            {
                Settings.Default.Reset();
            }
        }
    }
}
