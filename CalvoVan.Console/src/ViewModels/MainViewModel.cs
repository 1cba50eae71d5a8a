using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalvoVan.Console.Localization;
using CalvoVan.Core.Models;

namespace CalvoVan.Console.ViewModels;

/// <summary>
/// The console's window state: the connection to one server, the feeds read from it, and the
/// map and investigate screens that work on them.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>Request header that carries the optional API key.</summary>
    public const string ApiKeyHeader = "X-Api-Key";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    private HttpClient? _http;
    private CancellationTokenSource? _poll;

    [ObservableProperty] private string _serverAddress = "http://127.0.0.1:5080";
    [ObservableProperty] private string _apiKey = string.Empty;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _statusText = Loc.T("Not connected");
    [ObservableProperty] private Choice? _selectedLanguage;

    /// <summary>Creates the window state, not connected.</summary>
    public MainViewModel()
    {
        Map = new NetworkMapViewModel(this);
        Investigate = new InvestigateViewModel(this).Init();
        Languages = [new("English", false), new("Русский", true)];
        SelectedLanguage = Languages[Loc.Russian ? 1 : 0];
    }

    /// <summary>The Network Map screen.</summary>
    public NetworkMapViewModel Map { get; }

    /// <summary>The Investigate screen.</summary>
    public InvestigateViewModel Investigate { get; }

    /// <summary>Interface languages offered.</summary>
    public ObservableCollection<Choice> Languages { get; }

    /// <summary>What the agents did, as the server recorded it.</summary>
    public ObservableCollection<ConsoleTimelineEvent> Timeline { get; } = [];

    /// <summary>Security alerts raised by the server.</summary>
    public ObservableCollection<ConsoleSecurityAlert> SecurityAlerts { get; } = [];

    /// <summary>Incidents known to the server.</summary>
    public ObservableCollection<ConsoleIncident> Incidents { get; } = [];

    /// <summary>The server's audit log of operator actions.</summary>
    public ObservableCollection<ConsoleAuditEntry> AuditLog { get; } = [];

    /// <summary>
    /// Reads <paramref name="path"/> from the connected server as JSON. Failures throw when
    /// <paramref name="throwOnError"/> is set, otherwise give the default value; a server that no
    /// longer answers is treated as lost.
    /// </summary>
    public async Task<T?> GetAsync<T>(string path, bool throwOnError)
    {
        HttpClient? http = _http;
        if (http is null)
        {
            return throwOnError ? throw new InvalidOperationException(Loc.T("Not connected")) : default;
        }

        try
        {
            using HttpResponseMessage response = await http.GetAsync(path).ConfigureAwait(true);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is HttpRequestException { StatusCode: null } or TaskCanceledException)
        {
            if (_http == http)
            {
                Leave();
                StatusText = Loc.T("The server is not reachable: {0}", exception.Message);
            }

            if (throwOnError)
            {
                throw;
            }

            return default;
        }
        catch (Exception) when (!throwOnError)
        {
            return default;
        }
    }

    /// <summary>Connects to the server address typed in, with the optional API key, and loads its feeds.</summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        Leave();
        Uri address;
        try
        {
            address = ConsoleServerConnection.Parse(ServerAddress);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            StatusText = exception.Message;
            return;
        }

        var http = new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromSeconds(20) };
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            http.DefaultRequestHeaders.Add(ApiKeyHeader, ApiKey.Trim());
        }

        _http = http;
        StatusText = Loc.T("Loading…");
        try
        {
            await LoadFeedsAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            if (_http == http)
            {
                Leave();
                StatusText = exception is HttpRequestException { StatusCode: not null }
                    ? Loc.T("Failed: {0}", exception.Message)
                    : Loc.T("The server is not reachable: {0}", exception.Message);
            }

            return;
        }

        IsConnected = true;
        StatusText = $"{Loc.T("Connected to Server")}: {address}";
        _poll = new CancellationTokenSource();
        _ = PollAsync(_poll.Token);
    }

    /// <summary>Leaves the server.</summary>
    [RelayCommand]
    private void Disconnect()
    {
        Leave();
        StatusText = Loc.T("Not connected");
    }

    partial void OnSelectedLanguageChanged(Choice? value) => Loc.Russian = value?.Value is true;

    private void Leave()
    {
        _poll?.Cancel();
        _poll = null;
        _http?.Dispose();
        _http = null;
        IsConnected = false;
        Map.Clear();
    }

    private async Task LoadFeedsAsync()
    {
        Replace(Timeline, await GetAsync<List<ConsoleTimelineEvent>>("/api/v1/timeline", true).ConfigureAwait(true));
        Replace(SecurityAlerts, await GetAsync<List<ConsoleSecurityAlert>>("/api/v1/security/alerts", true).ConfigureAwait(true));
        Replace(Incidents, await GetAsync<List<ConsoleIncident>>("/api/v1/incidents", true).ConfigureAwait(true));
        Replace(AuditLog, await GetAsync<List<ConsoleAuditEntry>>("/api/v1/audit", true).ConfigureAwait(true));
    }

    /// <summary>Keeps the feeds current while connected; a lost server is noticed here too.</summary>
    private async Task PollAsync(CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(PollInterval);
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(true))
            {
                await LoadFeedsAsync().ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested)
            {
                StatusText = Loc.T("Load failed: {0}", exception.Message);
            }
        }
    }

    private static void Replace<T>(ObservableCollection<T> target, List<T>? items)
    {
        target.Clear();
        foreach (T item in items ?? [])
        {
            target.Add(item);
        }
    }
}
