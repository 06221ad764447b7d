/*
 * On load, every .txt and .fb2 file beside the executable is split into numbered chapter files
 * inside a folder of its own, and the application then quits without showing the form. Form1_Load
 * collects the files and passes them to split, which plays resource sounds before, during and
 * after the run. For FictionBook files, split rereads the text in the encoding that getEncoding
 * maps from the XML declaration, names the folder after author and title, and strips the markup
 * before splitting.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Media;

namespace BookSplitter
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The extension test is case-sensitive, so ".TXT" is skipped; with no files, Exit(0) ends
        /// the process before "Finish!" appears.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            string[] files = Directory.GetFiles(Application.StartupPath).Where(s => s.EndsWith(".txt") || s.EndsWith(".fb2")).ToArray();
            if(files.Length > 0)
                split(files);
            else
            {
                MessageBox.Show("Sorry, text-file is not fund.");
                Environment.Exit(0);
            }
            MessageBox.Show("Finish!");
            Application.Exit();
        }


        private void split(string[] files)
        {
            // cueFile is the file number of the next progress cue and cueStep the gap between
            // cues. For 25 files, cueFile is 2.5, so cueFactor is 1, cueStep is 3, and files 3, 6,
            // 9 ... play "10", "20", "30" ... For 5 files, cueFactor is 2 and cueStep is 1, so
            // files 1 to 4 play "20" to "80".
            double cueFile = Math.Round(files.Length / 10.0, 1), cueStep;
            int chapterNumber, cueFactor;
            cueFactor = cueFile < 1 ? (int)(1 / cueFile) : 1;
            cueFile = cueFile < 1 ? 1 : Math.Ceiling(cueFile);
            cueStep = cueFile;
            SoundPlayer player = new SoundPlayer();
            player.Stream = Properties.Resources.ResourceManager.GetStream("start");
            // PlaySync blocks, so the start sound ends before any file is read.
            player.PlaySync();
            for (int i = 0; i < files.Length; i++)
            {
                string directoryName = Path.GetFileNameWithoutExtension(files[i]), data = File.ReadAllText(files[i]);
                if (files[i].EndsWith(".fb2"))
                {
                    // The value is taken only when its closing quote is directly followed by "?",
                    // as for the declaration's last attribute; if nothing matches, getEncoding
                    // gets an empty name and falls back to UTF-8.
                    string encoding = Regex.Match(data, "(?<=encoding=\").*?(?=\"\\?)", RegexOptions.IgnoreCase).Value.Trim();
                    data = File.ReadAllText(files[i], getEncoding(encoding));
                    string firstName = Regex.Match(data, "(?<=<first-name>).*?(?=</)", RegexOptions.IgnoreCase).Value.Trim();
                    string lastName = Regex.Match(data, "(?<=<last-name>).*?(?=</)", RegexOptions.IgnoreCase).Value.Trim();
                    if (firstName.Length == 0 && lastName.Length == 0)
                        lastName = Regex.Match(data, "(?<=<author>).*?(?=</)", RegexOptions.IgnoreCase).Value.Trim();
                    string bookTitle = Regex.Match(data, "(?<=<(book-title|title)>).*?(?=</)", RegexOptions.IgnoreCase).Value.Trim();
                    // The title, and then the whole name with the author, are stripped of
                    // characters that are illegal in paths.
                    bookTitle = Regex.Replace(bookTitle, @"[\\/:*?""<>|]", string.Empty).Trim();
                    directoryName = Regex.Replace(string.Format("{0} {1} - {2}", lastName, firstName, bookTitle), @"[\\/:*?""<>|]", string.Empty);
                    // Keeps everything from the first body's opening tag to the last </body>, so
                    // several bodies become one text.
                    data = Regex.Match(data, "(?<=<body.*?>).*(?=</body>)", RegexOptions.Singleline | RegexOptions.IgnoreCase).Value;
                    data = Regex.Replace(data, "</.*?>", "\r\n", RegexOptions.Singleline).Trim();
                    data = Regex.Replace(data, "<.*?>", "", RegexOptions.Singleline).Trim();
                    // A single CRLF is also two whitespace characters, so every line break becomes
                    // a blank line.
                    data = Regex.Replace(data, @"\s{2,}", "\r\n\r\n", RegexOptions.Singleline).Trim();
                }
                if (!Directory.Exists(Path.Combine(Application.StartupPath, directoryName)))
                    Directory.CreateDirectory(Path.Combine(Application.StartupPath, directoryName));
                // A heading is a line of one or two word runs, such as "Chapter 7" but not
                // "Chapter 7."; the leading \s* may take in earlier blank lines, hence the Trim
                // calls.
                MatchCollection mc = Regex.Matches(data, @"^\s*(\w)+(\s+(\w)+)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                StringBuilder sb = new StringBuilder();
                string title_sum = "";
                int cut = 0;
                chapterNumber = 0;
                if (files.Length > 1 && cueFile / cueStep * cueFactor * 10 < 100 && cueFile == i + 1)
                {
                    player.Stream = Properties.Resources.ResourceManager.GetStream((cueFile / cueStep * cueFactor * 10).ToString());
                    player.PlaySync();
                    cueFile += cueStep;
                }
                for (int j = 0; j < mc.Count; j++)
                {
                    string title = mc[j].Value.Trim();
                    // The text before heading j belongs to heading j-1, and data keeps heading j
                    // at its front. Heading j is looked for from its own match on, as cut counts
                    // what has been taken off data's front.
                    int at = data.IndexOf(title, mc[j].Index - cut);
                    string content = data.Substring(0, at).Trim();
                    data = data.Substring(at);
                    cut += at;
                    // Text before the first heading is saved under a fixed intro label.
                    if (j == 0)
                        title = "Вступление";
                    else
                        title = mc[j - 1].Value.Trim();
                    // Chunks under 11 lines are buffered, with title_sum keeping their first
                    // heading, until the pass at the last heading forces a write. With headings A,
                    // B, C, a 3-line intro plus 20 lines under A go to "0. <intro label>.txt", B's
                    // text goes to "1. B.txt", and C's text is written after the loop.
                    if (content.Split('\n').Length < 11 && j < mc.Count-1)
                    {
                        sb.AppendLine(content);
                        if (title_sum.Length == 0)
                            title_sum = title;
                    }
                    else
                    {
                        sb.AppendLine(content);
                        content = sb.ToString();
                        if (title_sum.Length > 0)
                            title = title_sum;
                        sb.Clear();
                        title_sum = "";
                        foreach (char ch in Path.GetInvalidFileNameChars())
                            title = title.Replace(ch, ' ').Trim();
                        title = string.Format(@"{0}\{1}\{2}. {3}.txt", Application.StartupPath, directoryName, chapterNumber++, title);
                        if (File.Exists(title))
                            File.Delete(title);
                        File.WriteAllText(title, content);
                    }
                }
                // data now starts at the last heading; a book with no headings gets only an empty
                // folder.
                if (mc.Count > 0)
                {
                    string lastTitle = mc[mc.Count - 1].Value.Trim();
                    foreach (char ch in Path.GetInvalidFileNameChars())
                        lastTitle = lastTitle.Replace(ch, ' ').Trim();
                    File.WriteAllText(string.Format(@"{0}\{1}\{2}. {3}.txt", Application.StartupPath, directoryName, chapterNumber++, lastTitle), data.Trim());
                }
            }
            player.Stream = Properties.Resources.ResourceManager.GetStream("finish");
            player.PlaySync();
        }

        /// <summary>
        /// Names are compared in lower case, and anything unlisted, including an empty name, gives
        /// UTF-8.
        /// </summary>
        private Encoding getEncoding(string name)
        {
            Encoding encoding = Encoding.UTF8;
            name = name.ToLower();
            switch (name)
            {
                case "dos-866":
                    encoding = Encoding.GetEncoding(866);
                    break;
                case "windows-1251":
                    encoding = Encoding.GetEncoding(1251);
                    break;
                case "koi8-r":
                    encoding = Encoding.GetEncoding("KOI8-R");
                    break;
                case "utf-8":
                    encoding = Encoding.UTF8;
                    break;
                case "iso-8859-5":
                    encoding = Encoding.GetEncoding("ISO-8859-5");
                    break;
            }
            return encoding;
        }
    }
}
