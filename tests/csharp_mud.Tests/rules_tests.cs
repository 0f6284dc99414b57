/*
 * Checks the name rule directly on main_mud and, through a logged-in player, how short command
 * words are matched.
 */
using Xunit;

namespace csharp_mud.Tests
{
    //the rules the jobs rest on
    public class rules_tests : mud_test
    {
        [Fact]
        public void names_are_four_to_ten_letters()
        {
            Assert.True(mud.valid_name("Dave"));
            Assert.True(mud.valid_name("abcdefghij"));
            // three letters, eleven letters, a space and a digit are each refused.
            Assert.False(mud.valid_name("bob"));
            Assert.False(mud.valid_name("abcdefghijk"));
            Assert.False(mud.valid_name("ab cd"));
            Assert.False(mud.valid_name("bob1"));
        }

        [Fact]
        public void commands_match_by_their_prefix()
        {
            client player = login("pablo");
            player.send("ti");
            player.wait_for("System time:");
            // "t" picks tell and "h" picks help, not time or helpcreate, even though each letter
            // starts both.
            player.send("t");
            player.wait_for("Tell what to whom?");
            player.send("h");
            player.wait_for("Get help with what?");
            player.send("helpc");
            player.wait_for("Options are... start");
            // "shouts" is longer than "shout" and so matches nothing; time is sent after it so the
            // huh line falls inside the text read up to "System time:".
            player.send("shouts loud");
            player.send("time");
            string said = player.wait_for("System time:");
            Assert.Contains(jobs_tests.huh_lines, line => said.Contains(line));
            quit(player);
        }
    }
}
