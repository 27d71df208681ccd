/*
 * Xunit tests that start the plugin through Host and then check its saved config file, its log,
 * Settings values, Harmony's patch table and whether a runtime object exists. Host.Start takes an
 * optional callback that is given the game and is used here to write a config file before the
 * plugin reads it.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    public class StartupTests
    {
        [Fact]
        public void FirstStartWritesDefaultsAndASecondStartReadsTheFileBack()
        {
            // With no callback, this run acts as the first start, so the saved file is expected to
            // hold the default values.
            Host.Start();
            string saved = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("Enabled = true", saved);
            Assert.Contains("Distance = 1.2", saved);
            Assert.Contains("Recenter UI = F8", saved);
            Assert.Contains("Patched: ", Host.Log);
            Assert.DoesNotContain("Could not apply", Host.Log);
            Assert.Contains("is running.", Host.Log);
            Assert.NotNull(Host.Runtime);

            // The second start writes back the first file with only the distance changed (1.2 to
            // 2.5). Seeing 2.5 in Settings and in the log shows that the value was read from the
            // file and not from the defaults.
            Host.Start(game => Host.WriteConfig(game, saved.Replace("Distance = 1.2", "Distance = 2.5")));
            Assert.Equal(2.5f, Settings.PanelDistance.Value);
            Assert.Contains("at 2.5 m", Host.Log);
        }

        [Fact]
        public void TurnedOffInItsConfigItStopsBeforeAnythingIsPatched()
        {
            Host.Start(game => Host.WriteConfig(game, "[General]\nEnabled = false\n"));
            Assert.Contains("is turned off in its config", Host.Log);
            Assert.DoesNotContain("Patched", Host.Log);
            Assert.Null(Host.Runtime);
            // Harmony.HasAnyPatches looks up patches by owner id, so this checks that nothing is
            // registered under the plugin's Guid after this start.
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        }

        [Fact]
        public void OlderSettingsAreMigratedAndRemovedSettingsTakenOffTheFile()
        {
            // A version-1 file: migration is expected to move the backdrop opacity from 0.5 to 0,
            // remove the dropped desktop-view key and write version 4.
            Host.Start(game => Host.WriteConfig(game,
                "[UI Panel]\nMenu Backdrop Opacity = 0.5\n\n[Fixes]\nShow VR View On Desktop = true\n\n[Debug]\nSettings Version = 1\n"));
            Assert.Equal(0f, Settings.MenuBackdropOpacity.Value);
            string saved = File.ReadAllText(Host.ConfigPath);
            Assert.DoesNotContain("Show VR View On Desktop", saved);
            Assert.Contains("Settings Version = 4", saved);
            Assert.Contains("Menu Backdrop Opacity 0.5 -> 0", Host.Log);
        }

        [Fact]
        public void ARuntimeDestroyedByTheGameIsBuiltAgain()
        {
            Host.Start();
            // Object.Destroy takes effect at the end of the frame, so two frames are run to give
            // the plugin a frame in which to notice the loss and rebuild.
            Object.Destroy(Host.Runtime.gameObject);
            EngineHost.RunFrames(2);
            Assert.NotNull(Host.Runtime);
            Assert.Contains("recreating it", Host.Log);
        }
    }
}
