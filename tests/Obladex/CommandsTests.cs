// Job 14: console commands a mod adds through ModCommands, and Obladex's own `obladex` command.
using System;
using System.Linq;
using Obladex.Commands;
using Xunit;

namespace Tests
{
    public class CommandsTests
    {
        [Fact]
        public void A_mod_command_runs_from_the_console_with_its_quoted_arguments()
        {
            World.Start();
            // The count taken first shows that the add below grows the list by exactly one.
            int before = ModCommands.Count;
            Assert.True(ModCommands.Add(new CommandDef
            {
                Name = "jobsa_echo",
                Description = "echoes its arguments",
                Run = c => c.Reply("[" + c.Arg(0) + "|" + c.Arg(1) + "|" + c.Arg(2) + "]")
            }));
            Assert.Equal(before + 1, ModCommands.Count);
            // The upper-cased name still finds jobsa_echo, and the double space is skipped. "two
            // words" becomes one argument, x\"y becomes x"y, and the absent third argument is
            // empty, giving [two words|x"y|].
            Assert.Equal("console: [two words|x\"y|]", World.Console("JOBSA_ECHO  \"two words\" x\\\"y"));
        }

        [Fact]
        public void A_taken_name_is_refused_and_a_failing_command_answers_with_its_error()
        {
            World.Start();
            // A command registered directly with the game's console, so that the name is already
            // taken when ModCommands.Add is tried.
            new Terminal.ConsoleCommand("jobsa_game", "a command of the game's own", args => { });
            Func<string, bool> add = name => ModCommands.Add(new CommandDef { Name = name, Run = c => throw new InvalidOperationException("broken") });
            // OBLADEX is refused even in upper case, as it names Obladex's own command.
            Assert.False(add("OBLADEX"));
            Assert.False(add("jobsa_game"));
            Assert.True(add("jobsa_fail"));
            // A command that throws answers with its name, "failed:", and the exception's message.
            Assert.Equal("console: jobsa_fail failed: broken", World.Console("jobsa_fail"));
            // A definition without Run throws ArgumentException instead of returning false.
            Assert.Throws<ArgumentException>(() => ModCommands.Add(new CommandDef { Name = "jobsa_norun" }));
        }

        /// <summary>
        /// Each row gives a console line, the pipe-separated parts that must appear, and the parts
        /// that must not.
        /// </summary>
        [Theory]
        [InlineData("obladex", "startup self-test|Local mods announced|Synced state stores", "")]
        [InlineData("obladex modules", "Session        ON", "Local mods announced|Synced state stores")]
        [InlineData("obladex mods", "dalsalix.obladex 1.2.3|commands: ", "startup self-test|Synced state stores")]
        [InlineData("obladex state", "Synced state stores", "startup self-test|Local mods announced")]
        [InlineData("obladex other", "session: Host, admin: yes", "startup self-test|Local mods announced|Synced state stores")]
        public void The_obladex_command_prints_the_section_asked_for(string line, string shown, string notShown)
        {
            string output = World.Console(line);
            // Every section starts with the same header line of version, session, and admin state.
            Assert.StartsWith("console: Obladex 1.2.3 - session: Host, admin: yes", output);
            foreach (string part in shown.Split('|')) Assert.Contains(part, output);
            // An empty notShown splits into one empty part, which is filtered out here.
            foreach (string part in notShown.Split('|').Where(p => p != "")) Assert.DoesNotContain(part, output);
        }
    }
}
