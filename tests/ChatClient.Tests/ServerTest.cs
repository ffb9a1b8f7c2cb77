using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using App.Chat;
using ChatStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChatClient.Tests
{
    /// <summary>
    /// Starts a fresh stub chat server for each test, at the address of the test settings file,
    /// and records what the program publishes on its event bus and notification channel.
    /// </summary>
    public abstract class ServerTest : IDisposable
    {
        protected readonly ChatServer Server;
        protected readonly object Owner = new object();
        private readonly List<CommandMessage> events = new List<CommandMessage>();
        private readonly List<Tuple<NotificationKind, object>> notices = new List<Tuple<NotificationKind, object>>();
        private HttpListener plainServer;

        static ServerTest()
        {
            // Under Mono, HttpUtility's first look-up of its encoder loads the web configuration,
            // which then hides this program's settings file: the encoder is set beforehand.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
        }

        protected ServerTest()
        {
            AppContext.GetInstance().Logout();
            AppContext.GetInstance().GetEmoticonPolicies().Clear();
            Server = new ChatServer(ConfigurationManager.AppSettings["ServerAddress"], Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            Server.Start();
            EventBus.Subscribe(Record);
            AnalyticsTracker.Tracked += Notice;
        }

        public void Dispose()
        {
            EventBus.Unsubscribe(Record);
            AnalyticsTracker.Tracked -= Notice;
            Server.Dispose();
            plainServer?.Close();
        }

        /// <summary>Stops the stub server and answers every request at its address with body.</summary>
        protected void AnswerEveryRequestWith(string body)
        {
            Server.Dispose();
            plainServer = new HttpListener();
            plainServer.Prefixes.Add(ConfigurationManager.AppSettings["ServerAddress"]);
            plainServer.Start();
            var bytes = Encoding.UTF8.GetBytes(body);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = plainServer.GetContext();
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was closed at the end of the test.
                }
            }) { IsBackground = true }.Start();
        }

        private void Record(CommandMessage message)
        {
            lock (events)
                events.Add(message);
        }

        private void Notice(NotificationKind kind, object body)
        {
            lock (notices)
                notices.Add(Tuple.Create(kind, body));
        }

        /// <summary>Signs in through the program and clears what the sign-in published.</summary>
        protected string SignIn(string userId = "kim", string password = "kim-pass")
        {
            RemoteRequests.LoginAsync(userId, password, Owner);
            WaitFor(AppEvent.LoginSuccess);
            Clear();
            return AppContext.GetInstance().GetSessionToken();
        }

        protected void Clear()
        {
            lock (events)
                events.Clear();
            lock (notices)
                notices.Clear();
        }

        /// <summary>The bodies published so far under command.</summary>
        protected List<object> Bodies(AppEvent command)
        {
            lock (events)
                return events.Where(e => e.Command == command).Select(e => e.GetBody()).ToList();
        }

        protected List<object> Notices(NotificationKind kind)
        {
            lock (notices)
                return notices.Where(n => n.Item1 == kind).Select(n => n.Item2).ToList();
        }

        /// <summary>Waits for the count-th body published under command.</summary>
        protected object WaitFor(AppEvent command, int count = 1)
        {
            return Until(() => Bodies(command), count, command.ToString());
        }

        protected object WaitFor(NotificationKind kind, int count = 1)
        {
            return Until(() => Notices(kind), count, kind.ToString());
        }

        private static object Until(Func<List<object>> bodies, int count, string what)
        {
            for (var i = 0; i < 200; i++)
            {
                var found = bodies();
                if (found.Count >= count)
                    return found[count - 1];
                Thread.Sleep(50);
            }
            throw new TimeoutException("Nothing published as " + what);
        }

        protected static T Item1<T>(object tuple)
        {
            return (T)tuple.GetType().GetProperty("Item1").GetValue(tuple);
        }

        protected static T Item2<T>(object tuple)
        {
            return (T)tuple.GetType().GetProperty("Item2").GetValue(tuple);
        }
    }
}
