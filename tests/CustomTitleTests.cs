/*
 * Drives the custom title plug-in through a TestHost. Each test writes a rules file with one rule
 * per line, its fields separated by tabs and the process name first, starts the host and asks for
 * the document of a process and window title. The jump-list tests point ApplicationData at a
 * temporary folder through XDG_CONFIG_HOME and write automaticDestinations-ms files there by hand.
 * That variable is process-wide, so the class sits in the environment collection, whose tests run
 * one at a time. The last test drives CustomTitleFileWatcher alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

[Collection("environment")]
public class CustomTitleTests
{
    /// <summary>
    /// Rules text from the plug-in's own resources; a data-folder file holding exactly this text is
    /// the unedited case of the first theory.
    /// </summary>
    private static readonly string Sample =
        new ResourceManager("Plugins.CustomTitle.Properties.Resource", typeof(CustomTitlePlugin).Assembly).GetString("CustomMasterKey");

    /// <summary>
    /// Writes the rules, when given, into the host's data folder before the plug-in starts, and
    /// sets UseCustomTitle to bool's text, "True" or "False".
    /// </summary>
    private static TestHost Start(string rules, bool customTitle = false)
    {
        var host = new TestHost();
        if (rules != null)
            File.WriteAllText(Path.Combine(host.DataDir, "customTitlesRuleFile.yml"), rules);
        return host.Start(new Dictionary<string, string> { [SettingKeys.UseCustomTitle] = customTitle.ToString() });
    }

    private static string LocalRulesFile(TestHost host) =>
        host.Host.Services.GetRequiredService<CustomTitleRetreiver>().GetLocalRulesFilePath();

    [Theory]
    [InlineData("edited")]
    [InlineData("unedited")]
    [InlineData(null)]
    public void Start_moves_an_edited_rules_file_drops_an_unedited_one_and_else_writes_the_sample(string file)
    {
        // All three cases expect the data-folder file to be gone after start and the local rules
        // file to hold the edited text, or the sample both for an unedited file and for none.
        var rules = file == "edited" ? "notepad\t^(.*) - Notepad$\n" : Sample;
        using var host = Start(file == null ? null : rules);
        Assert.False(File.Exists(Path.Combine(host.DataDir, "customTitlesRuleFile.yml")));
        Assert.Equal(rules, File.ReadAllText(LocalRulesFile(host)));
    }

    [Fact]
    public void Rules_name_the_documents_of_two_processes_and_an_edited_rules_file_is_read_again()
    {
        // For "main.cs - app - Code" the code rule's groups are $1 = main.cs and $2 = app, so its
        // fourth field gives the expected group app and its fifth the expected name app/main.cs;
        // the notepad rule has no replacement fields and is expected to give notes.txt for both.
        using var host = Start("notepad\t^(.*) - Notepad$\ncode\t^(.+) - (.+) - Code$\t^(.+) - (.+) - Code$\t$2\t$2/$1\n");
        var notes = host.Document("notepad", "notes.txt - Notepad");
        Assert.Equal(("notes.txt", "notes.txt"), (notes.DocumentName, notes.DocumentGroupName));
        var code = host.Document("code", "main.cs - app - Code");
        Assert.Equal(("app/main.cs", "app"), (code.DocumentName, code.DocumentGroupName));
        Assert.Null(host.Document("notepad", "Untitled"));

        File.WriteAllText(LocalRulesFile(host), "notepad\t^(.*) - Editor$\n");
        // The edited file is picked up asynchronously, so this polls up to 50 times 100 ms, five
        // seconds, before asserting.
        for (var i = 0; i < 50 && host.Document("notepad", "todo - Editor") == null; i++)
            Thread.Sleep(100);
        Assert.Equal("todo", host.Document("notepad", "todo - Editor")?.DocumentName);
    }

    [Fact]
    public void With_custom_title_on_the_name_is_the_newest_recent_file_s_full_path_and_off_the_rule_s()
    {
        using var host = Start("winword\t^(.*) - Word$\n");
        Assert.Equal("report", host.Document("winword", "report - Word").DocumentName);
        WithConfigFolder(folder =>
        {
            host.Host.Settings.Set(SettingKeys.UseCustomTitle, "true");
            // report.old.docx is the newest entry, but its name without extension is report.old,
            // not the title's report, so the expected name is the newer of the two report.docx
            // entries.
            WriteJumpList(folder, 1, "1b4dd67f29cb1962", ("/old/report.docx", DateTime.Now.AddDays(-2)), ("/new/report.docx", DateTime.Now.AddHours(-1)),
                ("/new/report.old.docx", DateTime.Now));
            Assert.Equal("/new/report.docx", host.Document("winword", "report - Word", 2).DocumentName);
            // A name missing from the jump list that named the process's last document is looked for in all the others.
            WriteJumpList(folder, 4, "9b9cdc69c1c24e2b", ("/docs/plan.docx", DateTime.Now));
            Assert.Equal("/docs/plan.docx", host.Document("winword", "plan - Word", 3).DocumentName);
        });
    }

    /// <summary>
    /// The first case expects the third field, an alternative pattern, to give the name without the
    /// extension; in the other two the first rule is expected to give nothing for "a - View", and
    /// the name comes from the second rule.
    /// </summary>
    [Theory]
    [InlineData("app\t^(.*) - App$\t^(.*)\\.\\w+ - App$", "report.txt - App", "report")]
    [InlineData("app\t^(.*) - Edit$\t\t$1 (edit)\napp\t^(.*) - View$", "a - View", "a")]
    [InlineData("app\t^(.*) - View$\t^(.*) - Edit$\t\t$1\napp\t^(.*) - View$", "a - View", "a")]
    public void An_alternative_pattern_names_the_document_and_a_replacement_without_a_match_passes_on(string rules, string title, string name)
    {
        using var host = Start(rules + "\n");
        Assert.Equal(name, host.Document("app", title)?.DocumentName);
    }

    [Theory]
    [InlineData(7, true, "/docs/plan.txt")]
    [InlineData(8, true, "plan")]
    [InlineData(8, false, "/docs/plan.txt")]
    public void A_name_missing_from_the_jump_lists_is_looked_up_seven_times_before_the_rule_s_name_is_kept_and_failed_reads_do_not_count(
        int misses, bool jumpListFolder, string name)
    {
        // Worked cases: after seven misses the eighth lookup still finds plan.txt once it is
        // listed; after eight misses the rule's "plan" is kept; with no jump list folder the reads
        // fail and do not count, so eight lookups still leave the file findable.
        using var host = Start("notepad\t^(.*) - Notepad$\n", customTitle: true);
        WithConfigFolder(folder =>
        {
            if (jumpListFolder)
                WriteJumpList(folder, 4, "1b4dd67f29cb1962", ("/docs/other.txt", DateTime.Now.AddHours(-1)));
            for (var i = 0; i < misses; i++)
                Assert.Equal("plan", host.Document("notepad", "plan - Notepad").DocumentName);

            WriteJumpList(folder, 4, "1b4dd67f29cb1962", ("/docs/other.txt", DateTime.Now.AddHours(-1)), ("/docs/plan.txt", DateTime.Now));
            Assert.Equal(name, host.Document("notepad", "plan - Notepad").DocumentName);
        });
    }

    [Fact]
    public void A_rules_file_change_reaches_the_handler_outside_the_watcher_s_lock_so_the_watcher_stops_meanwhile()
    {
        var folder = Directory.CreateTempSubdirectory("rules-").FullName;
        try
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "rules")).FullName, "rules.txt");
            File.WriteAllText(path, "");
            var watcher = new CustomTitleFileWatcher(path);
            var retrieverLock = new object();
            using var handling = new ManualResetEventSlim();
            // As in the retriever: the handler waits for the lock that Dispose holds while it stops the watcher.
            watcher.Changed += (_, _) => { handling.Set(); lock (retrieverLock) { } };
            watcher.Start();
            // While this thread holds the lock, the handler stays blocked inside Changed, and
            // Stop, run on another thread so that Join can bound the wait, is still expected to
            // return within five seconds.
            lock (retrieverLock)
            {
                File.AppendAllText(path, "x");
                Assert.True(handling.Wait(TimeSpan.FromSeconds(10)));
                var stopping = new Thread(watcher.Stop);
                stopping.Start();
                Assert.True(stopping.Join(TimeSpan.FromSeconds(5)));
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Points ApplicationData (XDG_CONFIG_HOME on Linux) at a new temporary folder.</summary>
    private static void WithConfigFolder(Action<string> test)
    {
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var folder = Directory.CreateTempSubdirectory("config-").FullName;
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            test(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>A jump list file whose DestList lists the paths; the file was last written at the newest entry's time.</summary>
    private static void WriteJumpList(string folder, int version, string appId, params (string Path, DateTime Time)[] entries)
    {
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        writer.Write(version);
        writer.Write(entries.Length);
        // Version and count take 8 bytes; these 24 zero bytes complete the 32-byte header before
        // the first entry.
        writer.Write(new byte[24]);
        foreach (var (path, time) in entries)
        {
            writer.Write(new byte[100]);
            writer.Write(time.ToFileTime());
            // Pads to where the path length is read: 100 + 8 + 4 = 112 for version 1, 100 + 8 + 20
            // = 128 for later versions.
            writer.Write(new byte[version == 1 ? 4 : 20]);
            writer.Write((ushort)path.Length);
            writer.Write(Encoding.Unicode.GetBytes(path));
            writer.Write(new byte[version == 1 ? 0 : 4]);
        }
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, appId + ".automaticDestinations-ms");
        // The compound file is closed before SetLastWriteTime, so closing it cannot change the
        // time set below.
        using (var root = RootStorage.Create(file))
        using (var stream = root.CreateStream("DestList"))
            stream.Write(destList.ToArray());
        File.SetLastWriteTime(file, entries.Max(e => e.Time));
    }
}
