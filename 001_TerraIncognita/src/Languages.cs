/*
 * Translates user-interface text by looking each string up in a word list loaded from a file in a
 * languages folder beside the entry assembly. One static instance holds the chosen list, which
 * SetLanguage loads. After that, TranslateForm, TranslateToolstrip and TranslateText replace texts
 * that have an entry and return all others unchanged. With no folder or no matching file, every
 * text passes through as is.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace TerraIncognita
{
    public class Languages
    {
        /// <summary>
        /// Single shared instance behind all static members; its translations are null while no
        /// language is loaded.
        /// </summary>
        static Languages m_instance = new Languages();
        Dictionary<string,string> m_translations;
        string[] m_files;

        /// <summary>
        /// Names are the file names without extension, the same names SetLanguage matches; the
        /// result is null when the folder is missing or empty.
        /// </summary>
        public static string[] AllLanguages
        {
            get
            {
                string[] files = m_instance.Files;
                if (files == null)
                    return null;

                List<string> list = new List<string>();
                for (int i = 0; i < files.Length; i ++)
                    list.Add(Path.GetFileNameWithoutExtension(files[i]));

                if (list.Count > 0)
                    return list.ToArray();
                    
                return null;
            }
        }
        public static void SetLanguage(string language)
        {
            string[] files = m_instance.Files;
            if (files == null)
                return;

            // Cleared before the search, so an unknown language name leaves texts untranslated.
            // When the folder is missing, the method returns before this point and the earlier
            // language stays loaded.
            m_instance.m_translations = null;

            // Matching ignores case, and the first file whose name matches wins.
            language = language.ToLower();
            for (int i = 0; i < files.Length; i++)
            {
                if (Path.GetFileNameWithoutExtension(files[i]).ToLower() == language)
                {
                    m_instance.SetLanguageFile(files[i]);
                    break;
                }
            }
        }

        public static void TranslateForm(Control form)
        {
            // Up-down, list and text-box controls are skipped together with their children, so the
            // Text that reflects their value or content stays unchanged.
            if (form is UpDownBase)
                return;

            if (form is ListControl)
                return;

            if (form is TextBoxBase)
                return;

            string newText = m_instance.Translate(form.Text);
            if (form.Text != newText)
                form.Text = newText;

            if (form.Controls != null)
            {
                foreach (Control child in form.Controls)
                    TranslateForm(child); 
            }
        }

        public static void TranslateToolstrip(ToolStripItemCollection menuItems)
        {
            foreach (ToolStripItem item in menuItems)
            {
                // Every item's text is rewritten, and menu items recurse into their drop-down
                // items.
                item.Text = m_instance.Translate(item.Text); 
                
                if (item is ToolStripMenuItem)
                    TranslateToolstrip(((ToolStripMenuItem)item).DropDownItems); 
            }
        }

        public static string TranslateText(string text)
        {
            return m_instance.Translate(text); 
        }
        #region Private Instance

        private string[] Files
        {
            get
            {
                // The list is cached only once it is found. A missing folder returns null and is
                // checked again on the next call.
                if (m_files == null)
                {
                    string dllPath = Assembly.GetEntryAssembly().Location;
                    dllPath = Path.GetDirectoryName(dllPath);
                    dllPath = Path.Combine(dllPath, "languages");
                    if (!Directory.Exists(dllPath))
                        return null;

                    m_files = Directory.GetFiles(dllPath);
                }

                return m_files;
            }
        }

        private void SetLanguageFile(string filename)
        {
            m_translations = new Dictionary<string, string>();
            char[] split = new char[]{' ','\t' };

            StreamReader fs = new StreamReader(filename, Encoding.UTF8);
            try
            {
                while (!fs.EndOfStream)
                {
                    string line = fs.ReadLine();
                    // Each line holds a key up to its first space or tab, followed by the
                    // translation, which is trimmed. Lines with neither separator are skipped, and
                    // a repeated key keeps its first translation.
                    int split_index = line.IndexOfAny(split);
                    if (split_index < 0)
                        continue;
                    string key = line.Substring(0, split_index );
                    string value = line.Substring(split_index + 1).Trim();
                    if (!m_translations.ContainsKey(key))
                        m_translations.Add(key, value);
                }
                fs.Close();
            }
            finally
            {
                if (fs != null)
                    ((IDisposable)(fs)).Dispose();
            }

            // Nothing was found
            if (m_translations.Count == 0)
                m_translations = null;
        }

        public string Translate(string text)
        {
            if (m_translations == null)
                return text;

            // Keys cannot hold spaces because a line is split at its first space, so spaces in the
            // text become underscores: "Open file" is looked up as "Open_file".
            string key = text.Replace(' ','_');
            if (m_translations.ContainsKey(key))
                return m_translations[key];

            return text;
        }

        #endregion


        #region Public instance

        public Languages()
        {
        }
        
        #endregion
    }
}
