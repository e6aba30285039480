/*
 * Lets a WinForms user pick an existing filesystem folder through the shell's COM file-open dialog
 * in folder mode, and turns a project request into a dated project folder with a tree of
 * subfolders built from JSON presets or custom paths. Choose drives the dialog and returns a full
 * path, or null on cancel; Test runs it twice under a timer that reads back the start folder,
 * captures the window, and then cancels or accepts. ProjectCore keeps the loaded presets in static
 * state, so Load or Save must run before Build can resolve preset ids. Build validates and expands
 * a Request into a Plan, and Create builds that plan in a staging folder and moves it into place
 * in one step. NativeDialogTheme switches native theming to dark before dialogs open, and Tests
 * exercises the core against a scratch directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Eltanex.AppKit
{
    internal static partial class ExplorerFolderPicker
    {
        /// <summary>
        /// HRESULT compared against Show's result; Close passes the same value, so a timer-driven
        /// close reads as a cancel and Choose returns null.
        /// </summary>
        private const int Cancelled = unchecked((int)0x800704C7);
        /// <summary>
        /// Non-null only while Test runs; it switches Choose into timer-driven mode and names the
        /// folder where captures are saved.
        /// </summary>
        private static string testRoot;
        /// <summary>
        /// Set by Test before each Choose call: true makes the timer accept the folder, false makes
        /// it cancel.
        /// </summary>
        private static bool testAccept;

        /// <summary>
        /// Native helpers that only the test timer uses to measure, capture and drive the dialog
        /// window.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam);
        /// <summary>
        /// Returns an HRESULT rather than throwing; Choose converts a failure into an exception.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid, out IShellItem item);

        /// <summary>
        /// Shows the folder dialog modally over owner, starting in initial if that directory
        /// exists. Returns the chosen folder as a full path, or null on cancel; the outer finally
        /// releases the timer and every COM object on every exit.
        /// </summary>
        public static string Choose(IWin32Window owner, string initial, string title)
        {
            var dialog = (IFileOpenDialog)new FileOpenDialogCom();
            IShellItem defaultFolder = null, selected = null;
            Timer testTimer = null;
            Exception testError = null;
            try
            {
                // Current options are read first so the added flags extend the defaults instead of
                // replacing them.
                uint flags; dialog.GetOptions(out flags);
                dialog.SetOptions(flags | 0x00000020 /*FOS_PICKFOLDERS*/ | 0x00000040 /*force filesystem*/ | 0x00000800 /*PathMustExist*/ | 0x00000008 /*no change dir*/);
                dialog.SetTitle(title);
                // The button label follows the app's language switch: English text, otherwise
                // German.
                dialog.SetOkButtonLabel(LanguageState.English ? "Choose folder" : "Ordner auswählen");
                // A fixed client GUID lets the shell keep this picker's remembered state separate
                // from other file dialogs.
                var client = new Guid("E74A39A4-4E57-4E7B-AB3C-23A812D920B3");
                dialog.SetClientGuid(ref client);
                // A blank or missing initial path is ignored, so the dialog opens wherever the
                // shell chooses.
                if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
                {
                    var iid = typeof(IShellItem).GUID;
                    // A failed HRESULT throws here; defaultFolder is still released by the outer
                    // finally.
                    Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(Path.GetFullPath(initial), IntPtr.Zero, ref iid, out defaultFolder));
                    dialog.SetFolder(defaultFolder);
                }
                // Self-test mode only: a WinForms timer ticks on the UI thread while Show runs its
                // modal loop, so it can inspect and close the open dialog.
                if (testRoot != null)
                {
                    // The tick comes 1400 ms after Start, by which time the dialog is already
                    // showing.
                    testTimer = new Timer { Interval = 1400 };
                    testTimer.Tick += delegate
                    {
                        // Stopped first so the handler runs only once per dialog.
                        testTimer.Stop();
                        // Any failure inside the tick is kept in testError and the dialog is
                        // closed as cancelled, so Choose rethrows it after Show returns instead of
                        // losing it in the event handler.
                        try
                        {
                            IShellItem currentFolder = null;
                            IntPtr currentName = IntPtr.Zero;
                            try
                            {
                                // Reads back the folder the dialog actually opened in and fails
                                // unless it matches initial, compared as full paths ignoring case.
                                dialog.GetFolder(out currentFolder);
                                currentFolder.GetDisplayName(0x80058000, out currentName);
                                if (!string.Equals(Path.GetFullPath(Marshal.PtrToStringUni(currentName)), Path.GetFullPath(initial), StringComparison.OrdinalIgnoreCase))
                                    throw new Exception("Initial folder mismatch");
                            }
                            finally
                            {
                                // The name is COM-allocated memory and the folder a COM object;
                                // both are freed even when the comparison throws.
                                if (currentName != IntPtr.Zero) Marshal.FreeCoTaskMem(currentName);
                                if (currentFolder != null) Marshal.ReleaseComObject(currentFolder);
                            }
                            // The dialog's window handle is obtained by casting it to IOleWindow.
                            IntPtr dialogWindow;
                            ((IOleWindow)dialog).GetWindow(out dialogWindow);
                            Rect rect;
                            GetWindowRect(dialogWindow, out rect);
                            // The bitmap is sized to the window rectangle; for example, left 100
                            // and right 900 give a width of 800.
                            using (var image = new System.Drawing.Bitmap(rect.right - rect.left, rect.bottom - rect.top))
                            using (var graphics = System.Drawing.Graphics.FromImage(image))
                            {
                                // PrintWindow draws into the bitmap's device context, which must
                                // be released before the image is saved.
                                var dc = graphics.GetHdc();
                                try { if (!PrintWindow(dialogWindow, dc, 0x00000002)) throw new Exception("Dialog capture failed"); }
                                finally { graphics.ReleaseHdc(dc); }
                                // The file name records whether this run accepts or cancels, so
                                // the two runs leave two captures.
                                image.Save(Path.Combine(testRoot, testAccept ? "picker-accept.png" : "picker-cancel.png"), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            if (testAccept)
                            {
                                // The name box is emptied before the accept message is posted;
                                // Test then expects the returned folder to equal testRoot.
                                dialog.SetFileName("");
                                // Posted rather than sent, so the tick handler returns before the
                                // dialog processes the accept and closes.
                                PostMessage(dialogWindow, 0x0111, new IntPtr(1), IntPtr.Zero);
                            }
                            else dialog.Close(Cancelled);
                        }
                        catch (Exception ex) { testError = ex; dialog.Close(Cancelled); }
                    };
                    testTimer.Start();
                }
                // Blocks until the dialog closes; a null owner shows it without a parent window.
                var result = dialog.Show(owner == null ? IntPtr.Zero : owner.Handle);
                // A failure from the test timer takes priority over the dialog's own result.
                if (testError != null) throw testError;
                if (result == Cancelled) return null;
                // Any other failing HRESULT becomes an exception; on success the chosen item is
                // read.
                Marshal.ThrowExceptionForHR(result);
                dialog.GetResult(out selected);
                IntPtr name = IntPtr.Zero;
                try
                {
                    // Reads the selected item's display name in the same format as the test
                    // readback, as a UTF-16 string that is freed in the finally.
                    selected.GetDisplayName(0x80058000, out name);
                    var path = Marshal.PtrToStringUni(name);
                    // The folder is checked again after the dialog closes; one that is no longer
                    // reachable raises an IOException.
                    if (!Directory.Exists(path)) throw new IOException("Der gewählte Ordner ist nicht erreichbar.");
                    return Path.GetFullPath(path);
                }
                finally
                {
                    if (name != IntPtr.Zero) Marshal.FreeCoTaskMem(name);
                }
            }
            finally
            {
                // Runs on every exit, including the cancel return and any exception.
                if (testTimer != null) testTimer.Dispose();
                if (selected != null) Marshal.ReleaseComObject(selected);
                if (defaultFolder != null) Marshal.ReleaseComObject(defaultFolder);
                Marshal.ReleaseComObject(dialog);
            }
        }

        /// <summary>
        /// Self-test of Choose: opens an owner form, cancels once and then accepts once, expecting
        /// null and then testRoot. Writes a pass note and two window captures into directory.
        /// testRoot is reset only at the end, after both runs have passed.
        /// </summary>
        public static void Test(string directory)
        {
            // Setting testRoot switches Choose into timer-driven mode; it is also the start folder
            // for both runs.
            testRoot = Path.GetFullPath(directory);
            Directory.CreateDirectory(testRoot);
            // Dark theming is switched on before any window is created.
            NativeDialogTheme.EnableDark();
            Application.EnableVisualStyles();
            using (var owner = new Form { Text = "Projektordner – Dialogprüfung", BackColor = System.Drawing.Color.FromArgb(13, 15, 17), Width = 800, Height = 500, StartPosition = FormStartPosition.CenterScreen })
            {
                // The owner form is shown first so its handle exists and the dialog has a visible
                // parent.
                owner.Show();
                testAccept = false;
                // Cancel run: a non-null result means a selection came back even though the timer
                // closed the dialog as cancelled.
                if (Choose(owner, testRoot, "Speicherort für das Projekt wählen") != null) throw new Exception("Cancellation changed selection");
                testAccept = true;
                // Accept run: the result must equal testRoot, ignoring case, which also confirms
                // the dialog honoured the initial folder.
                var selected = Choose(owner, testRoot, "Speicherort für das Projekt wählen");
                if (!string.Equals(selected, testRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("Selected folder mismatch");
                owner.Close();
            }
            // Reached only when both runs pass, since every failure above throws first.
            File.WriteAllText(Path.Combine(testRoot, "picker-check.txt"), "PASS: real native Explorer folder dialog, initial folder readback, cancellation, accepting folder and returned filesystem path, two native dialog captures.");
            testRoot = null;
        }

        /// <summary>
        /// COM declaration of the shell's file-open dialog. COM binds calls by slot position, so
        /// the members must stay in exactly this vtable order.
        /// </summary>
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// PreserveSig keeps Show's HRESULT as a return value, so a cancel can be compared
            /// instead of being thrown.
            /// </summary>
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr filters);
            void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie); void Unadvise(uint cookie);
            void SetOptions(uint options); void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item); void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item); void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName(out IntPtr name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, uint alignment);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close(int result);
            void SetClientGuid(ref Guid guid); void ClearClientData(); void SetFilter(IntPtr filter);
            void GetResults(out IntPtr items); void GetSelectedItems(out IntPtr items);
        }

        /// <summary>
        /// Window rectangle filled by GetWindowRect; field order matches the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Rect { public int left, top, right, bottom; }
        /// <summary>
        /// Queried from the dialog object to get its window handle.
        /// </summary>
        [ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleWindow { void GetWindow(out IntPtr hwnd); void ContextSensitiveHelp(bool enter); }
        /// <summary>
        /// Only the leading IShellItem methods, in vtable order; Choose calls GetDisplayName.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid iid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint format, out IntPtr name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }
    }

    /// <summary>
    /// Switches native theming to dark by calling uxtheme exports looked up by ordinal, and returns
    /// quietly at any step that fails.
    /// </summary>
    internal static class NativeDialogTheme
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersion
        {
            public int size; public int major; public int minor; public int build; public int platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string servicePack;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", ExactSpelling = true)] private static extern IntPtr GetProcAddress(IntPtr module, IntPtr ordinal);
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)] private static extern int RtlGetVersion(ref OsVersion version);

        public static void EnableDark()
        {
            // size is set to the marshalled struct size, which RtlGetVersion reads before filling
            // in the other fields.
            var version = new OsVersion { size = Marshal.SizeOf(typeof(OsVersion)) };
            // Returns without changes when the version call fails, the build number is below
            // 18362, or high contrast is on.
            if (RtlGetVersion(ref version) != 0 || version.build < 18362 || SystemInformation.HighContrast) return;
            // Loaded by full path from the system directory; a zero handle ends the method.
            var uxtheme = LoadLibraryEx(Path.Combine(Environment.SystemDirectory, "uxtheme.dll"), IntPtr.Zero, 0x00000800);
            if (uxtheme == IntPtr.Zero) return;
            // Export 135 is called through a delegate with argument 2; if it is missing, nothing
            // else runs.
            var setMode = GetProcAddress(uxtheme, new IntPtr(135));
            if (setMode == IntPtr.Zero) return;
            ((SetAppMode)Marshal.GetDelegateForFunctionPointer(setMode, typeof(SetAppMode)))(2);
            // Then exports 104 and 136 are each called with no arguments; a missing one is
            // skipped.
            foreach (var ordinal in new[] { 104, 136 })
            {
                var ptr = GetProcAddress(uxtheme, new IntPtr(ordinal));
                if (ptr != IntPtr.Zero) ((RefreshTheme)Marshal.GetDelegateForFunctionPointer(ptr, typeof(RefreshTheme)))();
            }
        }
        /// <summary>
        /// Delegate shapes used to call the exports through their raw function pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetAppMode(int mode);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void RefreshTheme();
    }

    /// <summary>
    /// One preset as stored in JSON; JavaScriptSerializer maps keys to these public fields by name,
    /// so renaming a field changes the file format.
    /// </summary>
    public class Preset
    {
        /// <summary>
        /// Lowercase letters, digits, _ and -, up to 40 characters, unique ignoring case;
        /// Request.selected refers to presets by this value.
        /// </summary>
        public string id;
        public string name;
        public string description;
        /// <summary>
        /// Relative folder paths joined with '/', in which a whole segment may be {date}.
        /// </summary>
        public string[] paths;
    }

    public class Request
    {
        /// <summary>
        /// Absolute path of an existing directory that will receive the project folder.
        /// </summary>
        public string target;
        public string name;
        /// <summary>
        /// Must parse as yyyy-MM-dd; it becomes the yy-MM-dd prefix, so 2026-09-17 gives 26-09-17.
        /// </summary>
        public string date;
        /// <summary>
        /// When false, {date} segments are dropped from paths instead of being replaced.
        /// </summary>
        public bool dated;
        public string[] selected;
        /// <summary>
        /// When non-null, even if empty, it replaces selected entirely.
        /// </summary>
        public string[] customPaths;
    }

    /// <summary>
    /// Result of Build: root is the full project folder path, folder is its name, and paths are the
    /// sorted relative folders to create, using '/' separators.
    /// </summary>
    public class Plan
    {
        public string root;
        public string folder;
        public string[] paths;
    }

    internal static class ProjectCore
    {
        /// <summary>
        /// Path of the JSON preset file; it must be set before Load or Save.
        /// </summary>
        public static string PresetFile;
        public static Preset[] Presets;
        /// <summary>
        /// JSON text used when PresetFile does not exist.
        /// </summary>
        public static string Defaults;
        /// <summary>
        /// One shared serializer, with MaxJsonLength set to one million characters so large preset
        /// files still parse.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1000000 };

        /// <summary>
        /// Reads presets from the file when it exists, otherwise from Defaults, and validates them;
        /// Build looks ids up in the result.
        /// </summary>
        public static void Load()
        {
            Presets = Json.Deserialize<Preset[]>(File.Exists(PresetFile) ? File.ReadAllText(PresetFile) : Defaults);
            ValidatePresets(Presets);
        }

        /// <summary>
        /// Throws unless s can serve as one folder name: 1 to 100 characters, not . or .., no
        /// trailing dot or space, and no control or reserved characters.
        /// </summary>
        public static void Segment(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || s.Length > 100 || s == "." || s == ".." ||
                s.EndsWith(".") || s.EndsWith(" ") || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                System.Linq.Enumerable.Any(s, c => c < 32 || "\"<>|:*?\\".IndexOf(c) >= 0))
                throw new Exception("Ungültiger Ordnername: " + s);
            // Rejects device names with or without an extension, such as CON or AUX.txt, but not
            // CONSOLE, because the name must end or be followed by a dot.
            if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new Exception("Reservierter Windows-Name: " + s);
        }

        /// <summary>
        /// Accepts 1 to 30 presets, each non-null with a valid unique id and a name of 1 to 80
        /// characters, then validates its paths.
        /// </summary>
        public static void ValidatePresets(Preset[] presets)
        {
            if (presets == null || presets.Length == 0 || presets.Length > 30)
                throw new Exception("Bitte 1 bis 30 Vorlagen angeben.");
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in presets)
            {
                // ids.Add returns false for a repeat, so a duplicate id fails here; the set
                // ignores case.
                if (p == null || string.IsNullOrWhiteSpace(p.id) || !System.Text.RegularExpressions.Regex.IsMatch(p.id, "^[a-z0-9_-]{1,40}$") || !ids.Add(p.id) ||
                    string.IsNullOrWhiteSpace(p.name) || p.name.Length > 80)
                    throw new Exception("Vorlage ist ungültig oder doppelt.");
                ValidatePaths(p.paths);
            }
        }

        /// <summary>
        /// A null array or more than 3000 paths fails; an empty array passes.
        /// </summary>
        public static void ValidatePaths(string[] paths)
        {
            if (paths == null || paths.Length > 3000) throw new Exception("Bitte höchstens 3000 Ordnerpfade angeben.");
            foreach (var relative in paths)
            {
                // Paths must be relative and use forward slashes: no backslash, no leading or
                // trailing slash, at most 180 characters. A doubled slash yields an empty segment
                // that Segment rejects, and 'C:/x' fails on the colon.
                if (string.IsNullOrWhiteSpace(relative) || relative.Length > 180 || relative.Contains("\\") ||
                    relative.StartsWith("/") || relative.EndsWith("/"))
                    throw new Exception("Nur relative Ordnerpfade mit / verwenden.");
                foreach (var segment in relative.Split('/'))
                {
                    // {date} is allowed only as a whole segment; 'A/{date}x' fails on the brace.
                    if (segment == "{date}") continue;
                    if (segment.Contains("{") || segment.Contains("}")) throw new Exception("{date} muss ein eigener Unterordner sein.");
                    Segment(segment);
                }
            }
        }

        /// <summary>
        /// Validates, writes to a uniquely named temp file, then swaps it in, keeping the previous
        /// file as .bak when one exists. Presets changes only after the swap succeeds.
        /// </summary>
        public static void Save(Preset[] presets)
        {
            ValidatePresets(presets);
            Directory.CreateDirectory(Path.GetDirectoryName(PresetFile));
            var temp = PresetFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, Json.Serialize(presets));
                if (File.Exists(PresetFile)) File.Replace(temp, PresetFile, PresetFile + ".bak"); else File.Move(temp, PresetFile);
                Presets = presets;
            }
            finally
            {
                // Removes the temp file if writing or swapping failed partway.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Validates a request and computes its Plan; it touches the disk only for existence
        /// checks.
        /// </summary>
        public static Plan Build(Request request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.target) || !Path.IsPathRooted(request.target))
                throw new Exception("Bitte einen vollständigen Zielpfad wählen.");
            // Normalised so later length checks measure the real full path.
            var root = Path.GetFullPath(request.target);
            if (!Directory.Exists(root)) throw new Exception("Der Zielordner ist nicht erreichbar.");
            Segment(request.name);
            DateTime date;
            if (!DateTime.TryParseExact(request.date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                throw new Exception("Bitte ein gültiges Datum wählen.");
            // For example, date 2026-09-17 gives stamp 26-09-17 and folder '26-09-17_Name'.
            var stamp = date.ToString("yy-MM-dd", CultureInfo.InvariantCulture);
            var folder = stamp + "_" + request.name;
            var projectRoot = Path.Combine(root, folder);
            // Refuses an existing folder or file of that name, so an existing project is not
            // reused.
            if (Directory.Exists(projectRoot) || File.Exists(projectRoot)) throw new Exception("Dieser Projektordner existiert bereits. Bitte Namen oder Datum ändern.");
            // Ignores case, so a folder shared by several presets, such as 01_Briefing, is listed
            // once.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var chosen = new List<string>();
            // customPaths are validated here; preset paths were already validated by Load or Save.
            if (request.customPaths != null)
            {
                ValidatePaths(request.customPaths);
                chosen.AddRange(request.customPaths);
            }
            else foreach (var id in System.Linq.Enumerable.Distinct(request.selected ?? new string[0]))
            {
                // Ids match by exact ordinal comparison against the loaded Presets.
                var preset = System.Linq.Enumerable.FirstOrDefault(Presets, p => p.id == id);
                if (preset == null) throw new Exception("Die gewählte Vorlage ist nicht verfügbar.");
                chosen.AddRange(preset.paths);
            }
            foreach (var path in chosen)
            {
                // Drops {date} when dated is false, otherwise replaces it with the stamp. Every
                // prefix is added so parents are listed: 'A/{date}/B' gives A, A/26-09-17 and
                // A/26-09-17/B, or A and A/B when undated.
                var segments = System.Linq.Enumerable.Where(path.Split('/'), p => p != "{date}" || request.dated);
                var expanded = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(segments, p => p == "{date}" ? stamp : p));
                var current = "";
                foreach (var segment in expanded) { Segment(segment); current = current == "" ? segment : current + "/" + segment; paths.Add(current); }
            }
            // Each full folder path must stay within 240 characters, and the project root within
            // 230.
            foreach (var relative in paths)
                if (Path.Combine(projectRoot, relative.Replace('/', Path.DirectorySeparatorChar)).Length > 240)
                    throw new Exception("Der Pfad wird zu lang. Bitte Ziel oder Namen kürzen.");
            if (projectRoot.Length > 230) throw new Exception("Der Projektpfad wird zu lang.");
            // Sorted ignoring case, so a parent sorts before its children.
            return new Plan { root = projectRoot, folder = folder, paths = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(paths, p => p, StringComparer.OrdinalIgnoreCase)) };
        }

        /// <summary>
        /// Builds every folder inside a uniquely named staging directory beside the target, then
        /// renames it to the project root in a single move, so the project folder appears only once
        /// it is complete.
        /// </summary>
        public static Plan Create(Request request)
        {
            var plan = Build(request);
            var parent = Path.GetDirectoryName(plan.root);
            var staging = Path.Combine(parent, ".project-folders-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                foreach (var relative in plan.paths)
                    Directory.CreateDirectory(Path.Combine(staging, relative.Replace('/', Path.DirectorySeparatorChar)));
                Directory.Move(staging, plan.root);
                return plan;
            }
            catch (Exception error)
            {
                try
                {
                    // Rollback deletes the longest paths first and non-recursively, so only empty
                    // folders are removed; if cleanup fails, the error names the leftover staging
                    // folder.
                    foreach (var relative in System.Linq.Enumerable.OrderByDescending(plan.paths, p => p.Length))
                    {
                        var path = Path.Combine(staging, relative.Replace('/', Path.DirectorySeparatorChar));
                        if (Directory.Exists(path)) Directory.Delete(path, false);
                    }
                    Directory.Delete(staging, false);
                }
                catch { throw new Exception(error.Message + "\nUnvollständiger temporärer Ordner: " + staging, error); }
                // When cleanup succeeds, the original exception propagates unchanged.
                throw;
            }
        }

        /// <summary>
        /// End-to-end checks of the core in directory: creation, name and date rules,
        /// deduplication, refusal to overwrite, unsafe names and paths, preset persistence and
        /// custom trees. Any failure throws, and the pass note is written last.
        /// </summary>
        public static void Tests(string directory)
        {
            Directory.CreateDirectory(directory);
            // Points the preset file into the test directory, so presets load from there or from
            // Defaults.
            PresetFile = Path.Combine(directory, "presets.json");
            Load();
            var req = new Request { target = directory, name = "Prüfung weiß & #1", date = "2026-09-17", dated = true, selected = new[] { "c4d", "video", "fbx" } };
            var plan = Build(req);
            // The three selected presets overlap, and 01_Briefing must appear exactly once in the
            // merged plan.
            if (plan.folder != "26-09-17_Prüfung weiß & #1" || System.Linq.Enumerable.Count(plan.paths, p => p == "01_Briefing") != 1) throw new Exception("Name/dedup failed");
            Create(req);
            foreach (var path in plan.paths) if (!Directory.Exists(Path.Combine(plan.root, path.Replace('/', Path.DirectorySeparatorChar)))) throw new Exception("Missing directory");
            File.WriteAllText(Path.Combine(plan.root, "preserve.txt"), "existing");
            // A second Create for the same request must fail and leave the existing file
            // untouched.
            Expect(() => Create(req));
            if (File.ReadAllText(Path.Combine(plan.root, "preserve.txt")) != "existing") throw new Exception("Overwrite");
            foreach (var bad in new[] { "../escape", "..", "CON", "AUX.txt", "trailing.", "trailing ", "x:y", "x\\y", "" })
            { req.name = bad; Expect(() => Build(req)); }
            req.name = "No dates"; req.dated = false;
            if (System.Linq.Enumerable.Any(Build(req).paths, p => p.Contains("26-09-17"))) throw new Exception("Date toggle");
            req.date = "2026-02-31"; Expect(() => Build(req));
            req.date = "2026-09-17"; req.selected = new[] { "unknown" }; Expect(() => Build(req));
            req.selected = new string[0];
            if (Build(req).paths.Length != 0) throw new Exception("Empty selection");
            foreach (var bad in new[] { "../outside", "C:/outside", "/outside", "A//B", "A/CON", "A/{date}x" })
                Expect(() => ValidatePresets(new[] { new Preset { id = "test", name = "Test", paths = new[] { bad } } }));
            // Saving twice makes the second save replace an existing file and leave a .bak; five
            // presets are expected afterwards.
            Save(Presets); Save(Presets); Load();
            if (Presets.Length != 5 || !File.Exists(PresetFile + ".bak")) throw new Exception("Preset persistence");
            req.name = "Flexible tree"; req.selected = new[] { "unreal" };
            // customPaths override the selected preset, so its 03_Unreal folder must not appear.
            req.customPaths = new[] { "Extra/Modelle/{date}", "03_Cinema4D/Szenen" };
            req.dated = true;
            var custom = Create(req);
            if (Directory.Exists(Path.Combine(custom.root, "03_Unreal")) || !Directory.Exists(Path.Combine(custom.root, "Extra", "Modelle", "26-09-17"))) throw new Exception("Custom tree mismatch");
            req.name = "Unsafe override";
            foreach (var bad in new[] { "../escape", "C:/escape", "A/CON", "A/{date}oops", "A//B" })
            { req.customPaths = new[] { bad }; Expect(() => Build(req)); }
            req.customPaths = new string[0];
            if (Build(req).paths.Length != 0) throw new Exception("Empty custom selection");
            File.WriteAllText(Path.Combine(directory, "core-check.txt"), "PASS: actual folder creation, Unicode and spaces, date format, combined preset deduplication, no overwrite, unsafe names, path traversal, invalid date, unknown preset, no presets, optional dated folders, preset persistence.");
        }

        /// <summary>
        /// Passes only if action throws; any exception counts, and a normal return raises 'Expected
        /// failure'.
        /// </summary>
        private static void Expect(Action action)
        {
            try { action(); }
            catch { return; }
            throw new Exception("Expected failure");
        }
    }
}
