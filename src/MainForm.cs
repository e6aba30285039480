/*
 * Builds the project window and a preset editor in code, placing each control at fixed coordinates
 * with a German or English caption and then colouring it dark. Every input change calls Preview,
 * which turns the controls into a Request through BuildRequest, asks ProjectCore.Build for the
 * plan and lists it, or shows the thrown message instead. Create hands the same kind of Request to
 * ProjectCore.Create, so what is created follows what was previewed. The preset list mirrors
 * ProjectCore.Presets by index and is rebuilt after the editor closes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Eltanex.AppKit
{
    /// <summary>
    /// Plans a project folder from the target, name, date and presets or an own tree, shows the
    /// plan on every change and creates it on request.
    /// </summary>
    internal class MainForm : Form
    {
        internal readonly TextBox target = new TextBox(), projectName = new TextBox();
        internal readonly TextBox customPaths = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        internal readonly TextBox preview = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        internal readonly DateTimePicker date = new DateTimePicker { Format = DateTimePickerFormat.Short };
        internal readonly CheckBox dated = new CheckBox { Checked = true }, ownTree = new CheckBox();
        internal readonly CheckedListBox presets = new CheckedListBox { CheckOnClick = true };
        internal readonly Button choose = new Button(), editPresets = new Button(), create = new Button();
        internal readonly Label status = new Label();

        public MainForm()
        {
            Text = "Projektordner";
            ClientSize = new Size(720, 570);
            Place(this, new Label(), 12, 15, 100, 20, "Zielordner", "Target folder");
            Place(this, target, 120, 12, 470, 24, null, null);
            Place(this, choose, 600, 10, 108, 28, "Wählen…", "Choose…");
            Place(this, new Label(), 12, 47, 100, 20, "Projektname", "Project name");
            Place(this, projectName, 120, 44, 588, 24, null, null);
            Place(this, new Label(), 12, 79, 100, 20, "Datum", "Date");
            Place(this, date, 120, 76, 200, 24, null, null);
            Place(this, dated, 340, 76, 368, 24, "Datierte Unterordner", "Dated sub-folders");
            Place(this, new Label(), 12, 111, 100, 20, "Vorlagen", "Presets");
            Place(this, editPresets, 12, 136, 100, 28, "Bearbeiten…", "Edit…");
            Place(this, presets, 120, 108, 588, 120, null, null);
            Place(this, ownTree, 12, 238, 100, 40, "Eigene Struktur", "Own tree");
            Place(this, customPaths, 120, 238, 588, 90, null, null);
            Place(this, new Label(), 12, 341, 100, 20, "Vorschau", "Preview");
            Place(this, preview, 120, 338, 588, 170, null, null);
            Place(this, create, 120, 520, 150, 32, "Projekt anlegen", "Create project");
            Place(this, status, 280, 518, 428, 44, null, null);
            // Dark walks the form's Controls, so it must come after every Place call; a control
            // added later would keep the default colours.
            Dark(this);
            // One handler serves every input, so any edit redraws the whole plan.
            EventHandler changed = delegate { Preview(); };
            target.TextChanged += changed; projectName.TextChanged += changed; customPaths.TextChanged += changed;
            date.ValueChanged += changed; dated.CheckedChanged += changed; ownTree.CheckedChanged += changed;
            // ItemCheck comes before the checked items change, so the preview follows it.
            presets.ItemCheck += delegate { BeginInvoke((Action)Preview); };
            choose.Click += delegate
            {
                // When Choose returns null the current text stays; an exception from the dialog
                // goes to the status label instead of leaving the click handler.
                try { target.Text = ExplorerFolderPicker.Choose(this, target.Text, LanguageState.English ? "Choose where to save the project" : "Speicherort für das Projekt wählen") ?? target.Text; }
                catch (Exception error) { status.Text = error.Message; }
            };
            editPresets.Click += delegate
            {
                using (var editor = new PresetEditor()) editor.ShowDialog(this);
                // The editor may have saved new presets, so the list is rebuilt from
                // ProjectCore.Presets; this clears every check and refreshes the preview.
                ListPresets();
            };
            create.Click += delegate
            {
                // On success the status shows the root that Create returns; on failure it shows
                // the exception message.
                try { status.Text = (LanguageState.English ? "Created: " : "Angelegt: ") + ProjectCore.Create(BuildRequest()).root; }
                catch (Exception error) { status.Text = error.Message; }
                Preview();
            };
            // The handlers are attached before this, so the first fill also produces the first
            // preview.
            ListPresets();
        }

        /// <summary>
        /// The checked presets are the ids of ProjectCore.Presets at the checked indices. The own
        /// tree, when on, replaces them with its non-empty lines.
        /// </summary>
        internal Request BuildRequest()
        {
            // The date goes out as invariant yyyy-MM-dd, so 17 September 2026 is "2026-09-17" in
            // any culture. CheckedIndices map to ProjectCore.Presets only because ListPresets adds
            // items in that order. Splitting "Extra/{date}\r\n\r\nNotizen" yields two lines.
            return new Request
            {
                target = target.Text,
                name = projectName.Text,
                date = date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                dated = dated.Checked,
                selected = presets.CheckedIndices.Cast<int>().Select(i => ProjectCore.Presets[i].id).ToArray(),
                customPaths = ownTree.Checked ? customPaths.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) : null
            };
        }

        /// <summary>
        /// Errors from building the plan, such as an invalid name, replace the preview text, so the
        /// user sees why nothing can be created.
        /// </summary>
        private void Preview()
        {
            try
            {
                var plan = ProjectCore.Build(BuildRequest());
                // The project folder comes first, then each planned path indented by two spaces.
                preview.Text = string.Join(Environment.NewLine, new[] { plan.folder }.Concat(plan.paths.Select(p => "  " + p)));
            }
            catch (Exception error) { preview.Text = error.Message; }
        }

        /// <summary>
        /// Each item's position must equal its preset's index in ProjectCore.Presets, which
        /// BuildRequest relies on.
        /// </summary>
        private void ListPresets()
        {
            presets.Items.Clear();
            foreach (var preset in ProjectCore.Presets) presets.Items.Add(preset.name + " – " + preset.description);
            Preview();
        }

        /// <summary>
        /// A null German caption leaves Text unchanged, as for inputs. The language is read while
        /// placing, so LanguageState must be set before a form is built.
        /// </summary>
        internal static void Place(Form form, Control control, int x, int y, int width, int height, string german, string english)
        {
            control.Bounds = new Rectangle(x, y, width, height);
            if (german != null) control.Text = LanguageState.English ? english : german;
            form.Controls.Add(control);
        }

        /// <summary>
        /// Centred and dark like the owner form in ExplorerFolderPicker.Test, with light text.
        /// </summary>
        internal static void Dark(Form form)
        {
            // Labels, check boxes and date pickers get no colours of their own; inputs and buttons
            // get a lighter dark shade than the form. Only direct children are visited.
            form.StartPosition = FormStartPosition.CenterScreen;
            form.BackColor = Color.FromArgb(13, 15, 17);
            form.ForeColor = Color.Gainsboro;
            foreach (Control control in form.Controls)
                if (!(control is Label || control is CheckBox || control is DateTimePicker)) { control.BackColor = Color.FromArgb(32, 35, 39); control.ForeColor = Color.Gainsboro; }
        }
    }

    /// <summary>
    /// Edits ProjectCore.Presets as JSON text. Save keeps the dialog open with the message when
    /// the text does not parse or the presets are refused.
    /// </summary>
    internal class PresetEditor : Form
    {
        /// <summary>
        /// Serialized when the editor is constructed, so each opening shows the current presets.
        /// </summary>
        internal readonly TextBox json = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Text = ProjectCore.Json.Serialize(ProjectCore.Presets) };
        internal readonly Button save = new Button();
        internal readonly Label message = new Label();

        public PresetEditor()
        {
            Text = LanguageState.English ? "Edit presets" : "Vorlagen bearbeiten";
            ClientSize = new Size(640, 420);
            MainForm.Place(this, json, 12, 12, 616, 340, null, null);
            MainForm.Place(this, save, 12, 368, 120, 32, "Speichern", "Save");
            MainForm.Place(this, message, 144, 364, 484, 48, null, null);
            MainForm.Dark(this);
            save.Click += delegate
            {
                // Close runs only after both parsing and ProjectCore.Save return.
                try { ProjectCore.Save(ProjectCore.Json.Deserialize<Preset[]>(json.Text)); Close(); }
                catch (Exception error) { message.Text = error.Message; }
            };
        }
    }
}
