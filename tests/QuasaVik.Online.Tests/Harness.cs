/*
 * Hosting helpers for the online tests. BackendHost runs the web backend in process on a loopback
 * port. RawPlayer talks to it directly through BackendClient and TokenSet. GamePlayer runs an
 * OnlineSession inside the frame-driven engine loop. Calls from outside the engine go through
 * Task.Run, because the test thread carries the engine main thread's context, while GamePlayer
 * instead pumps frames until its tasks finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuasaVik.Backend.Online;
using QuasaVik.Contracts.Api;
using QuasaVik.Online;
using UnityEngine;
using ApiResult = QuasaVik.Online.ApiResult;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaVik.Online.Tests
{
    /// <summary>The backend stand-in's online services on a free 127.0.0.1 port, in this process.</summary>
    sealed class BackendHost : IDisposable
    {
        readonly WebApplication m_App;

        public BackendHost(params string[] args)
        {
            // Port 0 lets the server pick a free port; the caller's arguments come after these
            // defaults.
            var builder = WebApplication.CreateBuilder(new[] { "--urls", "http://127.0.0.1:0", "--pow-difficulty", "8", "--qos-port", "0" }
                .Concat(args).ToArray());
            builder.Logging.ClearProviders();
            builder.Services.AddOnlineServices();
            m_App = builder.Build();
            m_App.MapOnlineApi();
            // Started and stopped off this thread, whose context belongs to the engine's main thread.
            Task.Run(() => m_App.StartAsync()).Wait();
            // Read after start, so the URL carries the port actually bound.
            Url = new Uri(m_App.Urls.First());
        }

        public Uri Url { get; }

        /// <summary>
        /// Throws if the type was never registered with the service container.
        /// </summary>
        public T Get<T>() where T : notnull => m_App.Services.GetRequiredService<T>();

        public void Dispose() => Task.Run(() => m_App.DisposeAsync().AsTask()).Wait();
    }

    /// <summary>A second player outside the engine: BackendClient and TokenSet as OnlineSession joins them.</summary>
    sealed class RawPlayer
    {
        public RawPlayer(Uri backend)
        {
            Tokens = new TokenSet(SessionKind.Client);
            Client = new BackendClient(backend, new UnityWebRequestTransport(), Tokens);
            // Set after the client exists, because the refresher calls it; the refresh goes out
            // anonymously, with the refresh token in the body.
            Tokens.Refresher = refresh => Client.PostAnonymousAsync<RefreshRequest, RefreshResponse>("/v1/auth/refresh", new RefreshRequest { RefreshToken = refresh });
        }

        public TokenSet Tokens { get; }
        public BackendClient Client { get; }
        public Guid Id { get; private set; }

        public static RawPlayer SignUp(Uri backend, string name)
        {
            var player = new RawPlayer(backend);
            var request = new RegisterRequest { Username = name, Email = name + "@example.com", Password = "correct horse battery", SessionKind = "client" };
            var result = OffMainThread(() => player.Client.PostAnonymousAsync<RegisterRequest, AuthResponse>("/v1/auth/register", request));
            // A 428 answer carries a proof-of-work challenge; the solved proof is attached and the
            // same request is sent once more.
            if (result.Status == 428)
            {
                request.Pow = PowSolver.Solve(result.Error.Details.Challenge, CancellationToken.None);
                result = OffMainThread(() => player.Client.PostAnonymousAsync<RegisterRequest, AuthResponse>("/v1/auth/register", request));
            }
            Assert.True(result.Ok, result.Error?.Code);
            // Tokens and the account id are taken only after the assertion above has confirmed
            // success.
            player.Tokens.Adopt(result.Value.Tokens);
            player.Id = result.Value.Account.Id;
            return player;
        }

        public T Get<T>(string path) => OffMainThread(() => Client.GetAsync<T>(path)).Value;

        public ApiResult Post(string path) => OffMainThread(() => Client.PostAsync<object, BackendClient.NoBody>(path, null, null));

        // This player is not on the engine's main thread, whose context the test thread carries.
        static T OffMainThread<T>(Func<Task<T>> call) => Task.Run(call).Result;
    }

    /// <summary>One OnlineSession in the engine stand-in, as the Bootstrap scene holds it, pointed at the backend.</summary>
    sealed class GamePlayer : IDisposable
    {
        readonly string m_Folder;
        readonly bool m_OwnsFolder;

        /// <summary>A player of its own build folder, or of the given one (kept at the end), as a restarted game.</summary>
        public GamePlayer(Uri backend, string folder = null)
        {
            m_OwnsFolder = folder == null;
            // A folder created here is owned and deleted on Dispose; a passed one is kept so a
            // later player can reuse its saved data, as a restarted game would.
            m_Folder = folder ?? Directory.CreateTempSubdirectory("quasavik-online-").FullName;
            PlayerLoopDriver.Initialize(Array.Empty<string>(), false, false, m_Folder);
            PlayerLoopDriver.Build(() =>
            {
                Session = new GameObject("Bootstrap").AddComponent<OnlineSession>();
                // Overwrites only backendSettings.developmentUrl in the component's serialized
                // fields and leaves its other settings as they were.
                JsonUtility.FromJsonOverwrite("{\"backendSettings\":{\"developmentUrl\":\"" + backend + "\"}}", Session);
            });
            // One frame lets the new component run its startup before online mode is turned on.
            PlayerLoopDriver.Frame(0.02f);
            Session.ActivateDevOnline();
        }

        public OnlineSession Session { get; private set; }

        /// <summary>
        /// The task is not awaited; frames are pumped until it completes, since work the session
        /// started can need the engine loop to advance.
        /// </summary>
        public T Run<T>(Task<T> task)
        {
            Until(() => task.IsCompleted);
            return task.Result;
        }

        /// <summary>
        /// Each pass runs a 0.02 s frame and then sleeps 5 ms; passing the deadline, 20 s by
        /// default, fails the test.
        /// </summary>
        public void Until(Func<bool> condition, double seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                PlayerLoopDriver.Frame(0.02f);
                Thread.Sleep(5);
            }
        }

        public void SignUp(string name)
        {
            var result = Run(Session.RegisterAsync(name, name + "@example.com", "correct horse battery"));
            Assert.True(result.Ok, result.Error?.Code);
            // A successful register call is not enough, so this waits until the session holds the
            // account and reports Connected.
            Until(() => Session.State.Account != null && Session.State.ConnectionState == OnlineConnectionState.Connected);
        }

        public void Dispose()
        {
            // Destroy takes effect at the end of a frame, so one frame runs before the folder is
            // removed.
            UnityEngine.Object.Destroy(Session.gameObject);
            PlayerLoopDriver.Frame(0.02f);
            if (m_OwnsFolder) Directory.Delete(m_Folder, true);
        }
    }
}
