/*
 * Drives MainForm through its controls and buttons against a temporary folder that each test
 * instance creates and deletes. Open prepares the presets in that folder, shows the window and
 * fills target, name and date; Application.DoEvents then runs the previews that ItemCheck queued.
 * Tree lists what was really created as sorted relative paths, to compare with the preview.
 * Program.Main is run with the self-test arguments to check both exit codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Eltanex.AppKit;
using Xunit;

// The core keeps its state in static fields, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests : IDisposable
{
    /// <summary>
    /// A new Guid per test instance keeps runs apart; Dispose removes the folder with its contents.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "projektordner-" + Guid.NewGuid().ToString("N"));

    public ProgramTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    [Fact]
    public void SelfTestPassesAndFailsWithExitCode()
    {
        Assert.Equal(0, Program.Main(new[] { "--selftest", root }));
        Assert.StartsWith("PASS:", File.ReadAllText(Path.Combine(root, "core-check.txt")));
        var broken = Path.Combine(root, "broken");
        Directory.CreateDirectory(broken);
        // A preset file holding an empty array must make the self-test return 1.
        File.WriteAllText(Path.Combine(broken, "presets.json"), "[]");
        Assert.Equal(1, Program.Main(new[] { "--selftest", broken }));
    }

    /// <summary>
    /// The main window as the start sets it up, with the preset file in the test's folder.
    /// </summary>
    private MainForm Open()
    {
        Program.Prepare(Path.Combine(root, "presets.json"));
        var form = new MainForm();
        // Show creates the window handle that the BeginInvoke calls need.
        form.Show();
        form.target.Text = root;
        form.projectName.Text = "Film";
        // A fixed date makes the expected folder name 26-09-17_Film.
        form.date.Value = new DateTime(2026, 9, 17);
        return form;
    }

    private static string[] Tree(string folder)
    {
        // Cutting folder.Length + 1 characters removes the folder and its separator.
        return Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Select(d => d.Substring(folder.Length + 1)).OrderBy(d => d, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void CreatesSharedPresetFoldersOnceAsPreviewed()
    {
        using (var form = Open())
        {
            form.presets.SetItemChecked(0, true);
            form.presets.SetItemChecked(1, true);
            Application.DoEvents();
            // Captured before creating, so the plan is compared with the result.
            var listed = form.preview.Lines;
            form.create.PerformClick();
            var project = Path.Combine(root, "26-09-17_Film");
            var tree = Tree(project);
            Assert.Equal("Angelegt: " + project, form.status.Text);
            Assert.Equal("26-09-17_Film", listed[0]);
            // With both presets checked, 01_Briefing is expected once.
            Assert.Equal(1, listed.Count(l => l.Trim() == "01_Briefing"));
            Assert.Equal(listed.Skip(1).Select(l => l.Trim()).OrderBy(l => l, StringComparer.Ordinal), tree);
            Assert.Contains("02_Material/26-09-17", tree);
        }
    }

    [Fact]
    public void EmptyNameShowsCoreMessageAndCreatesNothing()
    {
        using (var form = Open())
        {
            form.projectName.Text = "";
            form.presets.SetItemChecked(0, true);
            Application.DoEvents();
            Assert.Equal("Ungültiger Ordnername: ", form.preview.Text);
            form.create.PerformClick();
            Assert.Equal("Ungültiger Ordnername: ", form.status.Text);
            Assert.Empty(Directory.GetDirectories(root));
        }
    }

    [Fact]
    public void OwnTreeReplacesPresets()
    {
        using (var form = Open())
        {
            form.presets.SetItemChecked(3, true);
            form.ownTree.Checked = true;
            Application.DoEvents();
            // Own tree with an empty box yields no paths, so the checked preset adds nothing and
            // only the folder line remains.
            Assert.Equal(new[] { "26-09-17_Film" }, form.preview.Lines);
            // The blank middle line is dropped and {date} is expected to become the date folder.
            form.customPaths.Text = "Extra/{date}\r\n\r\nNotizen";
            form.create.PerformClick();
            Assert.Equal(new[] { "Extra", "Extra/26-09-17", "Notizen" }, Tree(Path.Combine(root, "26-09-17_Film")));
        }
    }

    [Fact]
    public void PresetEditorSavesValidPresetsAndRefusesInvalidOnes()
    {
        using (var form = Open())
        {
            string refused = null;
            bool written = true, open = false;
            // Queued before ShowDialog, this runs in the dialog's message loop once the editor is
            // open, so it can find and drive it.
            form.BeginInvoke((Action)(() =>
            {
                var editor = Application.OpenForms.OfType<PresetEditor>().Single();
                // Stripping the closing bracket lets one more object be appended to the array.
                var start = editor.json.Text.TrimEnd(']');
                try
                {
                    editor.json.Text = start + ",{\"id\":\"Bad Id\",\"name\":\"Druck\",\"paths\":[]}]";
                    editor.save.PerformClick();
                    refused = editor.message.Text;
                    written = File.Exists(ProjectCore.PresetFile);
                    open = editor.Visible;
                    editor.json.Text = start + ",{\"id\":\"print\",\"name\":\"Druck\",\"description\":\"Layout\",\"paths\":[\"01_Layout\"]}]";
                    editor.save.PerformClick();
                }
                finally { if (editor.Visible) editor.Close(); }
            }));
            form.editPresets.PerformClick();
            Assert.Equal("Vorlage ist ungültig oder doppelt.", refused);
            Assert.False(written);
            Assert.True(open);
            Assert.Contains("\"id\":\"print\"", File.ReadAllText(ProjectCore.PresetFile));
            Assert.Equal("Druck – Layout", form.presets.Items[5]);
        }
    }
}
