// Stand-in for the Pubnub push client (outside code; the push server is a host that can't be had
// here). Each channel is a file in the server stand-in's folder, push/<channel>.jsonl, holding one
// JSON message a line; a message is published by appending its line (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ServerStandIn;

public class Pubnub
{
    private volatile bool _abort;

    public Pubnub(string publishKey, string subscribeKey)
    {
    }

    /// <summary>The messages of the channel, oldest first; a line still being written is left out.</summary>
    private static List<object> read(string channel)
    {
        string path = Path.Combine(ServerStore.Dir, "push", channel + ".jsonl");
        if (!File.Exists(path))
        {
            return new List<object>();
        }
        string text;
        using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
        {
            text = reader.ReadToEnd();
        }
        text = text.Substring(0, text.LastIndexOf('\n') + 1);
        return text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Cast<object>().ToList();
    }

    /// <summary>The last count messages of the channel, oldest first.</summary>
    public List<object> History(string channel, int count)
    {
        List<object> messages = read(channel);
        return messages.Skip(Math.Max(0, messages.Count - count)).ToList();
    }

    /// <summary>
    /// Blocks, and hands each message published on the channel from now on to the callback, until
    /// the callback returns false or Abort is called.
    /// </summary>
    public void Subscribe(string channel, Func<object, bool> callback)
    {
        int seen = read(channel).Count;
        while (!_abort)
        {
            List<object> messages = read(channel);
            for (; seen < messages.Count; seen++)
            {
                if (!callback(messages[seen]))
                {
                    return;
                }
            }
            Thread.Sleep(250);
        }
        _abort = false;
    }

    /// <summary>Ends the running Subscribe, or the next one if none runs.</summary>
    public void Abort()
    {
        _abort = true;
    }
}
