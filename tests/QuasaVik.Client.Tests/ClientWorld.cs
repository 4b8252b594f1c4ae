using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuasaVik.Backend.Online;
using QuasaVik.Client.UI;
using QuasaVik.Contracts.Api;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.UIElements;
using UnityPlayer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaVik.Client.Tests
{
    /// <summary>The backend stand-in's online services on a free 127.0.0.1 port, in this process.</summary>
    sealed class BackendHost : IDisposable
    {
        readonly WebApplication m_App;

        public BackendHost()
        {
            var builder = WebApplication.CreateBuilder(new[] { "--urls", "http://127.0.0.1:0", "--pow-difficulty", "8", "--qos-port", "0" });
            builder.Logging.ClearProviders();
            builder.Services.AddOnlineServices();
            m_App = builder.Build();
            m_App.MapOnlineApi();
            m_App.StartAsync().Wait();
            Url = new Uri(m_App.Urls.First());
        }

        public Uri Url { get; }

        public T Get<T>() where T : notnull => m_App.Services.GetRequiredService<T>();

        /// <summary>An account made straight through the API, as another device would make it.</summary>
        public void SignUp(string name)
        {
            using var http = new HttpClient { BaseAddress = Url };
            var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            var request = new RegisterRequest { Username = name, Email = name + "@example.com", Password = "correct horse battery", SessionKind = "client" };
            HttpResponseMessage response = http.PostAsJsonAsync("/v1/auth/register", request, json).Result;
            if ((int)response.StatusCode == 428)
            {
                var refusal = response.Content.ReadFromJsonAsync<ErrorResponse>(json).Result;
                request.Pow = PowSolver.Solve(refusal.Error.Details.Challenge, CancellationToken.None);
                response = http.PostAsJsonAsync("/v1/auth/register", request, json).Result;
            }
            Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
        }

        public void Dispose() => m_App.DisposeAsync().AsTask().Wait();
    }

    /// <summary>
    /// The client's Bootstrap scene as the player builds it: OnlineSession pointed at the backend, and the
    /// main menu, sign-in, hub and reconnect views, each a UIDocument with its shipped UXML. Frames run by hand.
    /// </summary>
    sealed class ClientWorld : IDisposable
    {
        // One data folder for the process: the engine keeps its preferences file where it first opened it.
        public static readonly string Folder = Directory.CreateTempSubdirectory("quasavik-client-").FullName;

        /// <summary>With no backend, an offline client with no views yet.</summary>
        public ClientWorld(Uri backend)
        {
            PlayerLoopDriver.Initialize(Array.Empty<string>(), false, false, Folder);
            PlayerLoopDriver.RunInitializeHooks(new[] { typeof(HubView).Assembly }, RuntimeInitializeLoadType.SubsystemRegistration);
            PlayerLoopDriver.Build(() =>
            {
                if (backend == null) return;
                var settings = ScriptableObject.CreateInstance<BackendSettings>();
                JsonUtility.FromJsonOverwrite("{\"developmentUrl\":\"" + backend + "\"}", settings);
                Session = ClientScenes.BuildBootstrap(settings);
            });
            Frame();
            Session?.ActivateDevOnline();
        }

        public OnlineSession Session { get; private set; }

        public static T View<T>(string uxml) where T : UiDocumentView => ClientScenes.View<T>(uxml);

        public static void Frame() => PlayerLoopDriver.Frame(0.02f);

        public static void Until(Func<bool> condition, double seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out; screen:\n" + UiTreeText.Print());
                Frame();
                Thread.Sleep(5);
            }
        }

        public static string Text(string name) => (UiInput.Find(name) as TextElement)?.text;

        /// <summary>Types into the named fields and clicks the button, as the player does.</summary>
        public static void Submit(string button, params (string field, string text)[] fields)
        {
            foreach (var (field, text) in fields) Assert.True(UiInput.Type(field, text), field + " not shown; screen:\n" + UiTreeText.Print());
            Assert.True(UiInput.Click(button), button + " not shown");
        }

        public void Dispose()
        {
            PlayerLoopDriver.Shutdown();
        }
    }
}
