/*
 * Runs the example sh wrapper on short scripts and checks the OnOutput events it raises: text,
 * kind and line count for stdout lines, prompt fragments and stderr batches. It also checks UTF-8
 * decoding, exit code, concurrent subscription, per-type IDs and a live session.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using RENNOTIA.Sys.Console.Command;
using RENNOTIA.Sys.Console.Example;
using RENNOTIA.Sys.Console.Process;
using Xunit;

namespace RENNOTIA.Sys.Console.Tests
{
    /// <summary>
    /// sh -c true exits at once with no output; only the naming test uses these.
    /// </summary>
    public class FirstNamedWrapper : ShellWrapper
    {
        public FirstNamedWrapper() : base("-c \"true\"") { }
    }

    public class SecondNamedWrapper : ShellWrapper
    {
        public SecondNamedWrapper() : base("-c \"true\"") { }
    }

    public class ProcessWrapperBaseTests
    {
        /// <summary>
        /// Event text ends in the platform newline whatever the script wrote, so expected strings
        /// append NL.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        // Starts the wrapper with a collecting handler; the reader threads outlive the process,
        // so events are awaited one by one with a timeout.
        private static BlockingCollection<LineOutputEvent> Run(IProcessWrapper wrapper)
        {
            var events = new BlockingCollection<LineOutputEvent>();
            wrapper.OnOutput += (sender, e) => events.Add(e);
            wrapper.Start();
            return events;
        }

        // The README's example wrapper, running sh -c with the given script.
        private static ShellWrapper Sh(string script, char promptChar = '>')
        {
            // The script sits inside double quotes, so scripts quote with single quotes; a C#
            // "\\n" reaches printf as backslash-n, which it prints as a newline.
            return new ShellWrapper(string.Format("-c \"{0}\"", script), promptChar);
        }

        private static LineOutputEvent Next(BlockingCollection<LineOutputEvent> events)
        {
            LineOutputEvent e;
            // TryTake returns false after 10000 ms, so a missing event fails the test instead of
            // hanging.
            Assert.True(events.TryTake(out e, 10000), "no event within 10 s");
            return e;
        }

        [Fact]
        public void Start_RunsProgramWithRedirectedStreamsAndUtf8()
        {
            // The octal escapes print two bytes that the assertion expects back as é, so stdout
            // must be decoded as UTF-8.
            var wrapper = Sh("printf '\\303\\251\\n'; exit 3");
            var e = Next(Run(wrapper));
            Assert.Equal("é" + NL, e.Text);
            Assert.True(wrapper.Process.WaitForExit(10000));
            Assert.Equal(3, wrapper.Process.ExitCode);
        }

        [Fact]
        public void Output_OneEventPerLineWithoutCarriageReturn()
        {
            // A last line without a newline is delivered at the end of the stream.
            var events = Run(Sh("printf 'a\\r\\nb\\nc'"));
            // The "\r\n" after a comes back as NL, with no '\r' left in the text.
            foreach (string text in new[] { "a" + NL, "b" + NL, "c" })
            {
                var e = Next(events);
                Assert.Equal(text, e.Text);
                Assert.Equal(OutputKind.Output, e.Kind);
                Assert.Equal(1, e.LineCount);
            }
        }

        // Each expected event is its text, then '|', then its line count.
        [Theory]
        [InlineData("ab\\n>", '>', new[] { "ab\n|1", ">|0" })]
        [InlineData("a>b>c\\n", '>', new[] { "a>|0", "b>c\n|1" })]
        [InlineData("<a>b\\nc>", '>', new[] { "<a>b\n|1", "c>|0" })]
        [InlineData("<x$ y\\n", '$', new[] { "<x$|0", " y\n|1" })]
        public void Prompt_DeliversFragmentAtFirstPromptChar(string output, char prompt, string[] expected)
        {
            // A fragment ends at the first prompt char of a line, with LineCount 0; the rest of
            // the line, later prompt chars included, stays in the line event, as in the second
            // case. In the third case a '>' after a leading '<' does not split, though the fourth
            // case splits at '$' after '<'.
            var events = Run(Sh(string.Format("printf '{0}'", output), prompt));
            foreach (string item in expected)
            {
                var e = Next(events);
                string[] parts = item.Split('|');
                Assert.Equal(parts[0].Replace("\n", NL), e.Text);
                Assert.Equal(int.Parse(parts[1]), e.LineCount);
            }
        }

        [Theory]
        [InlineData("printf 'x\\ny\\n' >&2", new[] { 2 })]
        [InlineData("printf 'x\\n' >&2; sleep 0.3; printf 'y\\n' >&2", new[] { 1, 1 })]
        [InlineData("printf 'x\\ny' >&2", new[] { 2 }, false)]
        public void Error_BatchesLinesThatArriveTogether(string script, int[] counts, bool newlineAtEnd = true)
        {
            // Lines already waiting on stderr come as one event that counts all of them, and the
            // 0.3 s sleep splits them into two; the texts are joined so the check holds either
            // way.
            var events = Run(Sh(script));
            string text = string.Empty;
            foreach (int count in counts)
            {
                var e = Next(events);
                Assert.Equal(OutputKind.Error, e.Kind);
                Assert.Equal(count, e.LineCount);
                text += e.Text;
            }
            Assert.Equal("x" + NL + "y" + (newlineAtEnd ? NL : string.Empty), text);
        }

        [Fact]
        public void OnOutput_SubscribeAndUnsubscribeFromManyThreads()
        {
            IProcessWrapper wrapper = Sh("echo line");
            int calls = 0;
            var handlers = new EventHandler<LineOutputEvent>[64];
            for (int i = 0; i < handlers.Length; ++i)
                handlers[i] = (sender, e) => Interlocked.Increment(ref calls);
            // 64 handlers are added and the first 32 removed in parallel; only if each add and
            // remove takes effect do exactly 32 increments follow.
            Parallel.ForEach(handlers, h => wrapper.OnOutput += h);
            Parallel.For(0, handlers.Length / 2, i => wrapper.OnOutput -= handlers[i]);
            // Subscribed last, so it runs after every handler that is still subscribed.
            var events = Run(wrapper);
            Next(events);
            Assert.Equal(handlers.Length / 2, calls);
        }

        [Fact]
        public void Naming_CountsIDsPerConcreteType()
        {
            // The second FirstNamedWrapper gets ID 2 while SecondNamedWrapper starts at 1 again;
            // Name is the bracketed ID, a space, then program and arguments.
            var first = new FirstNamedWrapper();
            var second = new FirstNamedWrapper();
            var other = new SecondNamedWrapper();
            Assert.Equal(new[] { 1, 2, 1 }, new[] { first.ID, second.ID, other.ID });
            Assert.Equal("[2] sh -c \"true\"", second.Name);
            Assert.Equal(second.Name, second.Title);
        }

        [Fact]
        public void SendCommand_ThenClose_OutputAndErrorComeBack()
        {
            // Without -c, sh reads commands from standard input and keeps running between
            // commands.
            var wrapper = new ShellWrapper();
            var events = Run(wrapper);
            wrapper.SendCommand(new CommandHistory.Entry("echo hi"));
            var e = Next(events);
            Assert.Equal(OutputKind.Output, e.Kind);
            Assert.Equal("hi" + NL, e.Text);
            wrapper.SendCommand(new CommandHistory.Entry("nosuchcommand"));
            e = Next(events);
            Assert.Equal(OutputKind.Error, e.Kind);
            Assert.Contains("nosuchcommand", e.Text);
            wrapper.SendClose();
            Assert.True(wrapper.Process.WaitForExit(10000));
        }
    }
}
