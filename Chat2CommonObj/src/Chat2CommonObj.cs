namespace Chat2CommonObj
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// This is the chat room. TeleViewServer hosts one instance at tcp://host:port/Chat1 and every
    /// Chat2Client calls it. It keeps the joined names and every line sent, in order; clients read
    /// the lines by index. Calls come on Remoting's threads, so each list is locked.
    /// </summary>
    public class Chat2CommonObj : MarshalByRefObject
    {
        private List<string> user_names = new List<string>();
        private List<string> messages = new List<string>();

        public bool ChatJoin(string user_name)
        {
            lock (user_names)
            {
                // a name can be joined only once until it leaves
                if (user_names.Contains(user_name))
                {
                    return false;
                }

                user_names.Add(user_name);
                return true;
            }
        }

        public void ChatLeave(string user_name)
        {
            lock (user_names)
            {
                user_names.Remove(user_name);
            }
        }

        /// <summary>
        /// Returns the index of the next line to come, so a client that joins now sees only what is
        /// sent after it.
        /// </summary>
        public int ChatGetCurrentMessageIdx()
        {
            lock (messages)
            {
                return messages.Count;
            }
        }

        /// <summary>
        /// Returns line idx, or an empty string while there is no such line yet.
        /// </summary>
        public string ChatGetMessageFromServer(int idx)
        {
            lock (messages)
            {
                if (idx < 0 || idx >= messages.Count)
                {
                    return "";
                }

                return messages[idx];
            }
        }

        public void ChatSendMessageToServer(string str)
        {
            lock (messages)
            {
                messages.Add(str);
            }
        }
    }
}
