/*
 * Sets up the custom-title feature when the plugin is constructed. It applies the current
 * custom-title setting to the jump-list retriever and subscribes so later setting changes are
 * applied too. It moves a user-edited rules file from the data directory to the title retriever's
 * local rules path, then writes the bundled sample rules there if no file exists yet. Dispose ends
 * the subscription and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _appSettingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver
    )
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;

        // One snapshot supplies both the initial setting and the data directory used for the
        // custom rules file path.
        IGlobalAppSettingsSnapshot settings = appSettings.GetSnapshot();
        ApplyAppSettings(settings);

        // Runs before the default write, so a user's file can reach the local path first; the
        // default write then finds a file and leaves it alone.
        CopyCustomRulesFileToDataDirectory(
            Path.Combine(settings.DataDir(), "customTitlesRuleFile.yml"),
            _customTitleRetreiver.GetLocalRulesFilePath()
        );

        DownloadRulesFileFromGitHub(
            _customTitleRetreiver.GetLocalRulesFilePath()
        );

        // The initial snapshot was already applied above, so this subscription only has to handle
        // later changes.
        _appSettingsSubscription = appSettings.SafeSubscribe(ApplyAppSettings);
    }

    private void ApplyAppSettings(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing or null setting counts as false, which keeps the jump-list retriever disabled.
        bool? customTitle = appSettings.Get<bool?>(SettingKeys.UseCustomTitle);
        _jumpListRecentFileRetriever.SetIsEnabled(customTitle ?? false);
    }

    private void CopyCustomRulesFileToDataDirectory(string customFilePath, string localFilePath)
    {
        try
        {
            // If the file does not exist, we do not need to
            // check it further
            if (!File.Exists(customFilePath))
                return;

            // An unmodified sample file is not worth keeping
            if (File.ReadAllText(customFilePath) == Resource.ResourceText)
            {
                File.Delete(customFilePath);
                return;
            }

            // Example: the data directory holds an edited file. If the local path holds only the
            // sample text, that sample is deleted and the edited file moved in. If the local path
            // holds other text, nothing moves and both files stay.
            if (File.Exists(localFilePath))
            {
                if (File.ReadAllText(localFilePath) != Resource.ResourceText)
                    return;

                File.Delete(localFilePath);
            }
            else
            {
                EnsureDirectoryExists(localFilePath);
            }

            // File.Move throws when the destination exists, which is why any local sample was
            // deleted first.
            File.Move(customFilePath, localFilePath);
        }
        catch (Exception e)
        {
            // Any failure is logged and swallowed so plugin construction continues.
            ApplicationLog.WriteError(e);
        }
    }

    private void DownloadRulesFileFromGitHub(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                EnsureDirectoryExists(filePath);
                // Writes the bundled resource text as the rules file; an existing file is never
                // overwritten.
                File.WriteAllText(filePath, Resource.ResourceText);
                ApplicationLog.WriteInfo("downloading rule file from github to {0}", filePath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void EnsureDirectoryExists(string filePath)
    {
        string directory = Path.GetDirectoryName(filePath);
        // GetDirectoryName returns null for a root path. CreateDirectory also creates missing
        // parent folders.
        if (directory != null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
