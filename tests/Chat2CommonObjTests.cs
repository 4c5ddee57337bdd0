/*
 * Checks the room object in process, without remoting: a name is taken until it leaves, and lines
 * are read by index from the count taken at join.
 */
namespace Chat2Tests
{
    using Xunit;
    using Chat2CommonObj;

    public class Chat2CommonObjTests
    {
        [Fact]
        public void TakenNameIsRefusedUntilItLeaves()
        {
            Chat2CommonObj chat = new Chat2CommonObj();
            Assert.True(chat.ChatJoin("Ann"));
            Assert.False(chat.ChatJoin("Ann"));
            Assert.True(chat.ChatJoin("Bob"));
            // Leaving frees the name for a later join.
            chat.ChatLeave("Ann");
            Assert.True(chat.ChatJoin("Ann"));
        }

        [Fact]
        public void LinesComeBackInOrderFromTheIndexAtJoin()
        {
            Chat2CommonObj chat = new Chat2CommonObj();
            chat.ChatSendMessageToServer("Ann > before\r\n");
            // One line was sent, so idx is 1. Reading it before another send gives an empty string
            // rather than an error.
            int idx = chat.ChatGetCurrentMessageIdx();
            Assert.Equal("", chat.ChatGetMessageFromServer(idx));
            chat.ChatSendMessageToServer("Ann > one\r\n");
            chat.ChatSendMessageToServer("Bob > two\r\n");
            Assert.Equal("Ann > one\r\n", chat.ChatGetMessageFromServer(idx));
            Assert.Equal("Bob > two\r\n", chat.ChatGetMessageFromServer(idx + 1));
            // Past the last line the empty string comes back, while index 0 still holds the line
            // sent before idx was taken.
            Assert.Equal("", chat.ChatGetMessageFromServer(idx + 2));
            Assert.Equal("Ann > before\r\n", chat.ChatGetMessageFromServer(0));
        }
    }
}
