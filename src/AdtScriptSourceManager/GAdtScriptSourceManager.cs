/*
 * Serves script text by name from an in-memory dictionary that takes precedence over a per-class
 * source: disk files resolved against the main script's folder, manifest resources under a
 * "namespace.folder." prefix, or an editor dictionary that falls back to plain files. The base
 * class checks memory first in ScriptExists, Data and MakeAdtScriptReader, and asks the subclass
 * only through Jmeno, ZdrojExistuje and ZdrojData. Memory text is handed out as UTF-8 bytes, while
 * source bytes pass through unchanged. Dispose clears only the memory entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Telvovio.Support.AdtScriptSourceManager
{
    public interface IGAdtScriptSourceManager
    {
        string ScriptSource { get; }
        string AdzFileName { get; }
        bool ScriptExists(string a_script_name);
        void ScriptToEditor(string a_file_name);
        IGAdtScriptReader MakeAdtScriptReader(string a_script_name);
        TextReader MakeStreamReader(string a_file_name);
        bool ScriptToMem(string a_script_name, string a_file_name);
        bool ScriptTextToMem(string a_script_name, string a_script_text);
        bool ScriptFromMem(string a_script_name);
        string ScriptToDisc(string a_file_name);
    }

    /// <summary>
    /// Společný základ správců zdrojů scriptů: úložiště scriptů v paměti podle jména (bez ohledu na
    /// velikost písmen), které má přednost před vlastním zdrojem (disk, prostředek sestavy, editor).
    /// </summary>
    public abstract class GAdtScriptSourceManagerBase : IGAdtScriptSourceManager, IDisposable
    {
        /// <summary>
        /// Keys are compared ignoring case, so "Main.adt" and "MAIN.ADT" are one entry. Any entry
        /// here hides the source script of the same name.
        /// </summary>
        protected readonly Dictionary<string, string> _scripts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public abstract string ScriptSource { get; }
        public string MainFileScriptName { get; protected set; }
        /// <summary>
        /// Every manager returns an empty string here, because the property is not virtual.
        /// </summary>
        public string AdzFileName { get { return ""; } }

        /// <summary>Jméno scriptu tak, jak ho zná zdroj (např. úplná cesta k souboru).</summary>
        protected virtual string Jmeno(string a_script_name) { return a_script_name; }
        protected abstract bool ZdrojExistuje(string a_script_name);
        protected abstract byte[] ZdrojData(string a_script_name);

        public bool ScriptExists(string a_script_name)
        {
            // A name held in memory counts as existing even when the source lacks it.
            return _scripts.ContainsKey(a_script_name) || ZdrojExistuje(a_script_name);
        }

        private byte[] Data(string a_script_name)
        {
            if (_scripts.TryGetValue(a_script_name, out string l_text))
            {
                // The text is encoded without a byte order mark, so MakeStreamReader finds no mark
                // and decodes it as UTF-8.
                return new UTF8Encoding(false).GetBytes(l_text);
            }
            // Errors from the source, such as a missing file or resource, propagate to the caller
            // unchanged.
            return ZdrojData(a_script_name);
        }

        public IGAdtScriptReader MakeAdtScriptReader(string a_script_name)
        {
            // The reader is named by the memory key as given or, failing that, by the source's
            // resolved name (a full path for disk). Its bytes come through the same memory-first
            // lookup.
            return new GAdtScriptReader(_scripts.ContainsKey(a_script_name) ? a_script_name : Jmeno(a_script_name), Data(a_script_name));
        }

        public TextReader MakeStreamReader(string a_file_name)
        {
            // Byte order mark detection is on, so source bytes that start with a mark are decoded
            // by that mark. All other bytes are read as UTF-8.
            return new StreamReader(new MemoryStream(Data(a_file_name)), Encoding.UTF8, true);
        }

        public void ScriptToEditor(string a_file_name)
        {
            // The path is read directly, relative to the process's current directory and not
            // through Jmeno. The path string itself becomes the memory key, so later lookups by
            // that name hit memory.
            _scripts[a_file_name] = File.ReadAllText(a_file_name);
        }

        public bool ScriptToMem(string a_script_name, string a_file_name)
        {
            // The text is read through the memory-then-source lookup and stored under a different
            // name. Failures throw, so the method only ever returns true.
            using (TextReader l_reader = MakeStreamReader(a_file_name))
            {
                _scripts[a_script_name] = l_reader.ReadToEnd();
            }
            return true;
        }

        public bool ScriptTextToMem(string a_script_name, string a_script_text)
        {
            // An existing entry with the same name, in any letter case, is replaced.
            _scripts[a_script_name] = a_script_text;
            return true;
        }

        public bool ScriptFromMem(string a_script_name)
        {
            // Returns false when no entry exists. The source is untouched, so ScriptExists can
            // stay true afterwards.
            return _scripts.Remove(a_script_name);
        }

        /// <summary>Zapíše script do souboru v dočasné složce a vrátí jeho cestu.</summary>
        public string ScriptToDisc(string a_file_name)
        {
            // Only the file-name part is kept: "sub/a.adt" goes to "<temp>/a.adt", and an existing
            // file of that name is overwritten.
            string l_cesta = Path.Combine(Path.GetTempPath(), Path.GetFileName(a_file_name));
            File.WriteAllBytes(l_cesta, Data(a_file_name));
            return l_cesta;
        }

        public void Dispose()
        {
            _scripts.Clear();
        }
    }

    /// <summary>Scripty z disku; jiná jména se hledají ve složce hlavního scriptu.</summary>
    public class GAdtScriptSourceManagerDisk : GAdtScriptSourceManagerBase
    {
        public GAdtScriptSourceManagerDisk(string a_file_name)
        {
            // The path is resolved against the current directory once, at construction. Its folder
            // is the base for every other name.
            MainFileScriptName = Path.GetFullPath(a_file_name);
        }

        public override string ScriptSource { get { return "file"; } }

        protected override string Jmeno(string a_script_name)
        {
            // Example: with main "/w/s/main.adt", "lib/x.adt" resolves to "/w/s/lib/x.adt". A
            // rooted name passes through Path.Combine unchanged.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(MainFileScriptName), a_script_name));
        }

        protected override bool ZdrojExistuje(string a_script_name)
        {
            return File.Exists(Jmeno(a_script_name));
        }

        protected override byte[] ZdrojData(string a_script_name)
        {
            return File.ReadAllBytes(Jmeno(a_script_name));
        }
    }

    /// <summary>Scripty vložené do sestavy jako prostředek "&lt;namespace&gt;.&lt;folder&gt;.&lt;script&gt;".</summary>
    public class GAdtScriptSourceManagerResource : GAdtScriptSourceManagerBase
    {
        private readonly Assembly _assembly;
        private readonly string _prefix;

        public GAdtScriptSourceManagerResource(Assembly a_assembly, string a_namespace, string a_folder, string a_script)
        {
            _assembly = a_assembly;
            // Example: namespace "App" and folder "Scripts" give the prefix "App.Scripts.", so
            // script "main.adt" is looked up as resource "App.Scripts.main.adt".
            _prefix = a_namespace + "." + a_folder + ".";
            MainFileScriptName = a_script;
        }

        public override string ScriptSource { get { return "resource"; } }

        protected override bool ZdrojExistuje(string a_script_name)
        {
            // Checks existence from the manifest info without opening a stream.
            return _assembly.GetManifestResourceInfo(_prefix + a_script_name) != null;
        }

        protected override byte[] ZdrojData(string a_script_name)
        {
            using (Stream l_stream = _assembly.GetManifestResourceStream(_prefix + a_script_name))
            {
                if (l_stream == null)
                {
                    throw new FileNotFoundException(_prefix + a_script_name);
                }
                // Copies the whole resource stream into a byte array before the stream is
                // disposed.
                MemoryStream l_ms = new MemoryStream();
                l_stream.CopyTo(l_ms);
                return l_ms.ToArray();
            }
        }
    }

    /// <summary>Scripty editoru: slovník jméno → text, hlavní script je první.</summary>
    public class GAdtScriptSourceManagerMemory : GAdtScriptSourceManagerBase
    {
        public GAdtScriptSourceManagerMemory(Dictionary<string, string> a_scripts)
        {
            foreach (KeyValuePair<string, string> l_script in a_scripts)
            {
                // The ?? keeps the first enumerated key as the main script, and an empty
                // dictionary leaves it null. Entries are copied, and keys that differ only in case
                // collapse into one entry, the later value winning.
                MainFileScriptName = MainFileScriptName ?? l_script.Key;
                _scripts[l_script.Key] = l_script.Value;
            }
        }

        public override string ScriptSource { get { return "editor"; } }

        protected override bool ZdrojExistuje(string a_script_name)
        {
            // ScriptExists is therefore true only for names held in memory, although ZdrojData
            // still serves other names from disk.
            return false;
        }

        /// <summary>Jméno, které editor nemá, se čte jako soubor na disku.</summary>
        protected override byte[] ZdrojData(string a_script_name)
        {
            // The name is used as a path as given, relative to the current directory.
            return File.ReadAllBytes(a_script_name);
        }
    }
}
