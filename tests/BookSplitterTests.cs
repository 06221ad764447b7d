/*
 * Runs end-to-end tests of the built BookSplitter.exe under Mono. Start copies the program into a
 * fresh temp folder and lets each test write book files there. It then launches the program with
 * method tracing, presses Return on any visible OK window until the program exits, and parses the
 * trace into the cues and message box texts it recorded. Tests check the chapter files in per-book
 * subfolders, read back through Chapter, along with those lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace BookSplitter.Tests
{
    // Each test runs the built BookSplitter.exe as a user does: copied into a fresh folder beside the
    // books, started there under Mono as the README says, its message box answered with OK. The
    // test command runs under xvfb-run, so DISPLAY is set.
    public class BookSplitterTests
    {
        /// <summary>
        /// Repository root: from a base directory such as tests/bin/Debug/&lt;framework&gt;/, the
        /// four '..' steps climb to the folder holding both src and stubs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        /// <summary>
        /// Results of one run: its folder, the exit code, resource names passed to GetStream in
        /// call order, and MessageBox.Show texts.
        /// </summary>
        class Run
        {
            public string Dir;
            public int ExitCode;
            public List<string> Cues = new List<string>(), Messages = new List<string>();
        }

        /// <summary>
        /// With fromAnotherFolder the process starts in a separate empty temp folder, so chapters
        /// found under Dir show the program works from its own folder, not the working directory.
        /// </summary>
        static Run Start(Action<string> writeBooks, bool fromAnotherFolder = false)
        {
            var run = new Run { Dir = Directory.CreateTempSubdirectory("books").FullName };
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48/BookSplitter.exe"), Path.Combine(run.Dir, "BookSplitter.exe"));
            writeBooks(run.Dir);
            // Mono's --trace option here lists two methods, and Mono then writes ENTER and LEAVE
            // lines with argument values for each call to standard output, which the regexes below
            // parse.
            var start = new ProcessStartInfo("mono", "-O=-aot --trace=M:System.Resources.ResourceManager:GetStream,M:System.Windows.Forms.MessageBox:Show " + Path.Combine(run.Dir, "BookSplitter.exe"))
            {
                WorkingDirectory = fromAnotherFolder ? Directory.CreateTempSubdirectory("cwd").FullName : run.Dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["ALSA_CONFIG_PATH"] = Path.Combine(Root, "stubs/asound.conf");
            using var process = Process.Start(start);
            // Both streams are read asynchronously from the start so neither pipe fills and blocks
            // the process while the loop waits; stderr's content is never used.
            var trace = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            var deadline = DateTime.Now.AddSeconds(60);
            // Polls every 500 ms for up to 60 seconds, leaving early once the process exits; each
            // pass sends Return to the first visible window titled exactly OK.
            while (!process.WaitForExit(500) && DateTime.Now < deadline)
            {
                string ok = Xdotool("search --onlyvisible --name ^OK$").Split('\n')[0].Trim();
                if (ok.Length > 0)
                    Xdotool("key --window " + ok + " Return");
            }
            // HasExited is read before Kill, so a run still going at the deadline is killed and
            // then fails the assertion instead of hanging the test.
            bool ended = process.HasExited;
            if (!ended)
                process.Kill();
            Assert.True(ended, "BookSplitter did not end after its message box was answered");
            run.ExitCode = process.ExitCode;
            var lines = trace.Result.Split('\n');
            foreach (var line in lines)
            {
                // The capture takes the string argument's text after its address, e.g. 'start'
                // from '[STRING:0x1a2b:start])'.
                var m = Regex.Match(line, @"ENTER: System\.Resources\.ResourceManager:GetStream \(string\)\(.*\[STRING:0x\w+:(.*?)\]\)");
                if (m.Success)
                    run.Cues.Add(m.Groups[1].Value);
                m = Regex.Match(line, @"ENTER: System\.Windows\.Forms\.MessageBox:Show \(string\)\(\[STRING:0x\w+:(.*)\]\)");
                if (m.Success)
                    run.Messages.Add(m.Groups[1].Value);
            }
            // Every cue asked for must come back as a stream.
            Assert.Equal(run.Cues.Count, lines.Count(l => l.Contains("LEAVE: System.Resources.ResourceManager:GetStream (string)[System.IO.UnmanagedMemoryStream")));
            return run;
        }

        static string Xdotool(string args)
        {
            using var p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>
        /// Builds the heading line and then numbered body lines naming it, e.g. Section("Эпилог",
        /// 2) gives three lines, each ending in a newline.
        /// </summary>
        static string Section(string heading, int lines)
        {
            var sb = new StringBuilder(heading + "\n");
            for (int i = 1; i <= lines; i++)
                sb.Append("Это строка номер " + i + " в части " + heading + ".\n");
            return sb.ToString();
        }

        static string Chapter(Run run, string book, string file)
        {
            // ReadAllText honours a byte order mark and otherwise decodes UTF-8.
            return File.ReadAllText(Path.Combine(run.Dir, book, file));
        }

        [Fact]
        public void TxtBookIsSplitIntoNumberedChaptersWithoutProgressCue()
        {
            // A twelve-line opening section, three chapters, a stray line mentioning Эпилог, then
            // the real Эпилог section.
            var run = Start(dir => File.WriteAllText(Path.Combine(dir, "Книга.txt"),
                Section("Пролог долгий очень", 12) + Section("Глава 1", 10) + Section("Глава 2", 9) + Section("Глава 3", 12) + "Скоро Эпилог книги.\n" + Section("Эпилог", 2)));

            // Expected: the opening section becomes number 0, Глава 3 and the stray line land
            // inside chapter 2's file, and Эпилог is number 3.
            Assert.Equal(new[] { "0. Вступление.txt", "1. Глава 1.txt", "2. Глава 2.txt", "3. Эпилог.txt" },
                Directory.GetFiles(Path.Combine(run.Dir, "Книга")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.StartsWith("Пролог долгий очень", Chapter(run, "Книга", "0. Вступление.txt"));
            string joined = Chapter(run, "Книга", "2. Глава 2.txt");
            Assert.Contains("Это строка номер 9 в части Глава 2.", joined);
            Assert.Contains("Это строка номер 12 в части Глава 3.", joined);
            Assert.Contains("Скоро Эпилог книги.", joined);
            Assert.EndsWith("Это строка номер 2 в части Эпилог.", Chapter(run, "Книга", "3. Эпилог.txt"));
            // With a single book, only the start and finish cues are asked for.
            Assert.Equal(new[] { "start", "finish" }, run.Cues);
            Assert.Equal(new[] { "Finish!" }, run.Messages);
        }

        [Fact]
        public void Fb2BooksAreReadInTheirEncodingIntoAuthorTitleFolders()
        {
            // Makes code pages 1251, 866, koi8-r and iso-8859-5 available to Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var utf8 = new UTF8Encoding(false);
            // Each name goes into the XML declaration and the title; "x-unknown" and the empty
            // name are written as UTF-8 without a byte order mark.
            var books = new[]
            {
                ("windows-1251", Encoding.GetEncoding(1251)), ("koi8-r", Encoding.GetEncoding("koi8-r")),
                ("dos-866", Encoding.GetEncoding(866)), ("iso-8859-5", Encoding.GetEncoding("iso-8859-5")),
                ("UTF-8", utf8), ("x-unknown", utf8), ("", utf8),
            };
            var run = Start(dir =>
            {
                foreach (var (name, encoding) in books)
                {
                    // The empty name gets no encoding attribute and a bare author text instead of
                    // first and last names.
                    string declaration = name.Length > 0 ? "<?xml version=\"1.0\" encoding=\"" + name + "\"?>" : "<?xml version=\"1.0\"?>";
                    string author = name.Length > 0 ? "<first-name>Лев</first-name><last-name>Толстой</last-name>" : "Народ";
                    File.WriteAllText(Path.Combine(dir, "book" + name + ".fb2"), declaration + "\n<FictionBook><description><title-info><author>" + author
                        + "</author><book-title>Сказка: " + name + "?</book-title></title-info></description>\n<body><title><p>Глава первая</p></title>"
                        + "<section><p>Жили-были дед да <emphasis>баба</emphasis> у моря.</p></section></body></FictionBook>\n", encoding);
                }
            });

            foreach (var (name, _) in books)
            {
                // Folder is "Last First - Title" with the title's colon and question mark gone;
                // the bare author leaves two spaces where a first name would be.
                string folder = name.Length > 0 ? "Толстой Лев - Сказка " + name : "Народ  - Сказка";
                Assert.Equal("", Chapter(run, folder, "0. Вступление.txt").Trim());
                Assert.Equal("Глава первая\r\n\r\nЖили-были дед да баба\r\n\r\nу моря.", Chapter(run, folder, "1. Глава первая.txt"));
            }
            Assert.Equal(new[] { "Finish!" }, run.Messages);
        }

        [Fact]
        public void ThreeBooksStartedFromAnotherFolderPlayStartThirtySixtyNinetyFinish()
        {
            var run = Start(dir =>
            {
                foreach (var name in new[] { "a", "b", "c" })
                    File.WriteAllText(Path.Combine(dir, name + ".txt"), Section("Глава", 1));
            }, fromAnotherFolder: true);

            // Three books add the 30, 60 and 90 cues between start and finish.
            Assert.Equal(new[] { "start", "30", "60", "90", "finish" }, run.Cues);
            Assert.All(new[] { "a", "b", "c" }, book => Assert.StartsWith("Глава", Chapter(run, book, "1. Глава.txt")));
        }

        [Fact]
        public void NoLowerCaseBookSaysSorryAndWritesNothing()
        {
            var run = Start(dir =>
            {
                // Extensions are upper case only, so neither file counts as a book.
                File.WriteAllText(Path.Combine(dir, "Book.TXT"), Section("Глава", 1));
                File.WriteAllText(Path.Combine(dir, "Book.FB2"), Section("Глава", 1));
            });

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "Sorry, text-file is not fund." }, run.Messages);
            Assert.Empty(run.Cues);
            // Ordinal order puts '.' below 'S', giving this exact list and showing nothing was
            // added to the folder.
            Assert.Equal(new[] { "Book.FB2", "Book.TXT", "BookSplitter.exe" },
                Directory.GetFileSystemEntries(run.Dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }
    }
}
