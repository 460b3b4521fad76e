// Stand-in for ootii's MessageDispatcher (com.ootii.Messages): listeners by message type; a delay
// of 0 dispatches at once, a delay > 0 on the frame loop after that much game time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace com.ootii.Messages
{
    /// <summary>
    /// This interface carries only type, data and delay. The ootii IMessage also has sender,
    /// recipient and handled or sent flags.
    /// </summary>
    public interface IMessage
    {
        string Type { get; set; }
        object Data { get; set; }
        float Delay { get; set; }
    }

    public class Message : IMessage
    {
        public string Type { get; set; }
        public object Data { get; set; }
        public float Delay { get; set; }
    }

    public delegate void MessageHandler(IMessage rMessage);

    public static class MessageDispatcher
    {
        static readonly Dictionary<string, List<MessageHandler>> listeners = new Dictionary<string, List<MessageHandler>>();

        static MessageDispatcher() { EngineHost.Resetting += () => listeners.Clear(); }

        public static void AddListener(string messageType, MessageHandler handler)
        {
            if (!listeners.TryGetValue(messageType, out List<MessageHandler> list)) listeners[messageType] = list = new List<MessageHandler>();
            list.Add(handler);
        }

        public static void RemoveListener(string messageType, MessageHandler handler)
        {
            if (listeners.TryGetValue(messageType, out List<MessageHandler> list)) list.Remove(handler);
        }

        public static void SendMessage(string messageType, float delay = 0f) { Send(new Message { Type = messageType, Delay = delay }); }
        public static void SendMessageData(string messageType, object data, float delay = 0f) { Send(new Message { Type = messageType, Data = data, Delay = delay }); }
        public static void SendMessage(IMessage message) { Send(message); }

        static void Send(IMessage message)
        {
            if (message.Delay > 0f) { EngineHost.After(message.Delay, () => Dispatch(message)); return; }
            Dispatch(message);
        }

        static void Dispatch(IMessage message)
        {
            if (!listeners.TryGetValue(message.Type, out List<MessageHandler> list)) return;
            foreach (MessageHandler h in list.ToArray()) EngineHost.Guard(() => h(message));
        }
    }
}
