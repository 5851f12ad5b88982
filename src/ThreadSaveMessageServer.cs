using System.Collections.Generic;

namespace torneTec.TargetLink.StylesheetTransformer
{
    /// <summary>
    /// Singleton store of the messages that transformers add from pool threads; FINISH takes them
    /// out, so each message is handed out once.
    /// </summary>
    public class ThreadSaveMessageServer
    {
        private static readonly ThreadSaveMessageServer theInstance = new ThreadSaveMessageServer();

        private readonly List<IMessage> m_messages = new List<IMessage>();

        private ThreadSaveMessageServer()
        {
        }

        public static ThreadSaveMessageServer getInstance()
        {
            return theInstance;
        }

        public void AddMessage(IMessage message)
        {
            lock (m_messages)
            {
                m_messages.Add(message);
            }
        }

        /// <summary>
        /// Returns the messages added since the last call, oldest first, and empties the store.
        /// </summary>
        public List<IMessage> GetMessages()
        {
            lock (m_messages)
            {
                List<IMessage> messages = new List<IMessage>(m_messages);
                m_messages.Clear();
                return messages;
            }
        }
    }
}
