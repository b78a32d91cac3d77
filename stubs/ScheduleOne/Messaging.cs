// Stand-in for the game's Il2CppScheduleOne.Messaging: a text conversation that records each message
// sent to it, and separately the ones that came with a notification.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.Messaging
{
    public class Message : Il2CppSystem.Object
    {
        public string text;

        public Message() { }
        public Message(string text) => this.text = text;
    }

    public class MSGConversation : Il2CppSystem.Object
    {
        public readonly List<Message> messageHistory = new List<Message>();
        public readonly List<Message> notifiedMessages = new List<Message>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMessage(Message message, bool notify = true, bool network = true)
        {
            messageHistory.Add(message);
            if (notify) notifiedMessages.Add(message);
        }
    }
}
