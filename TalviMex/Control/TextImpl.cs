/*
 * Registers the plain-text region type with the host. It supplies the region tag "text", a single
 * menu button that inserts an empty TextRegion, a factory for new TextRegion instances, and a
 * drag-and-drop handler that turns a dropped .txt file into a region holding the file's contents.
 * The dependency list, clipboard formats and drag-and-drop mapping are assigned only in
 * Initialize, so they read as null until the host calls it.
 */
using System;
using System.Text;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using System.IO;

namespace TalviMex.Control
{
    public class TextImpl : IPluginCustomRegion, IPlugin, IDisposable
    {
        private AssemblyInfo[] dependences;        
        private DragAndDropFileType[] dragAndDropFileTypes;
        private string[] supportedClipboardFormats;

        #region IPluginCustomRegion Members

        string IPluginCustomRegion.TagName
        {
            get
            {
                return "text";
            }
        }

        MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
        {
            // The button label comes from the current language's GUI string table. Choosing the
            // button runs InsertNewText, which hands the new region back through the arguments.
            MenuButton mainMenu = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[75], new ButtonAction(this.InsertNewText))
            {
                ShortcutKeyDisplayString = "\"",
                Behavior = MenuButtonBehavior.InsertRegion,
                Index = 1073741923
            };
            return new MenuButton[] { mainMenu };
        }

        string[] IPluginCustomRegion.SupportedClipboardFormats
        {
            get
            {
                return this.supportedClipboardFormats;
            }
        }

        RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
        {
            return new TextRegion(sessionProfile);
        }

        #endregion

        private void InsertNewText(MenuButtonArgs args)
        {
            TextRegion textRegion = new TextRegion(args.SessionProfile);
            args.CurrentRegion = textRegion;
        }

        /// <summary>
        /// Reads the whole file, decodes it as UTF-8 and assigns it to Text, whose setter
        /// normalizes line breaks. On any exception the message is shown and the region is still
        /// returned, but without the file's text.
        /// </summary>
        private RegionBase InsertTextFromFile(SessionProfile sessionProfile, string path)
        {
            TextRegion textRegion = new TextRegion(sessionProfile);
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[fs.Length];
                    UTF8Encoding utf8 = new UTF8Encoding(true);
                    string strText = string.Empty;
                    int count;
                    // Keeps reading until Read returns 0 and appends each decoded chunk, because a
                    // single Read call may return fewer bytes than the buffer holds.
                    while ((count = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        strText += utf8.GetString(buffer, 0, count);
                    }
                    textRegion.Text = strText;
                }
            }
            catch (Exception ex)
            {
                TalviMex.Manager.MessageBox.Show(ex.Message);
            }
            return textRegion;
        }

        #region IPlugin Members

        void IPlugin.Initialize()
        {
            this.dependences = new AssemblyInfo[] { new AssemblyInfo("TalviMex Studio", new Version(0, 90), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")) };
            this.supportedClipboardFormats = new string[] { };
            this.dragAndDropFileTypes = new DragAndDropFileType[] { new DragAndDropFileType(new string[] { ".txt" }, new DragAndDropAction(InsertTextFromFile)) };
        }

        #endregion

        #region IDisposable Members

        void IDisposable.Dispose()
        {
        }

        #endregion
    }
}
