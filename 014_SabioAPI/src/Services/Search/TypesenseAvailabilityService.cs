/*
 * Probes Typesense by listing its collections with a three-second limit and reports whether it
 * answered. Concurrent callers share one pending probe held in _ongoingCheck under _gate, and
 * disconnection is logged once until a success resets it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.Extensions.Configuration;
using Typesense;

namespace SabioAPI.Services.Search;

public sealed class TypesenseAvailabilityService : ITypesenseAvailability
{
    private readonly ITypesenseClient _client;
    private readonly string _url;
    private readonly object _gate;

    private bool? _lastAvailable;
    private bool _loggedUnavailable;
    private Task<bool>? _ongoingCheck;

    public TypesenseAvailabilityService(ITypesenseClient client, IConfiguration configuration)
    {
        _client = client;
        _url = configuration["Settings:SabioIA:Typesense:Url"] ?? string.Empty;
        _gate = new object();
    }

    public string Url => _url;

    public Task<bool> CheckAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A shared pending probe runs under the first caller's token; a probe that already
            // finished is not stored, so the next call starts a new one.
            var check = _ongoingCheck ?? RunCheckAsync(cancellationToken);
            if (!check.IsCompleted)
                _ongoingCheck = check;
            return check;
        }
    }

    private async Task<bool> RunCheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Either the caller's token or the timeout cancels the request, and both land in the
            // catch below as unavailable.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            await _client.RetrieveCollections(cts.Token);

            lock (_gate)
            {
                // _lastAvailable starts null, so the very first success logs nothing; only
                // recovery after a failure is logged.
                if (_lastAvailable == false)
                    MyLogger.logger.Warning("[Typesense] Conectado en {Url}", _url);

                _lastAvailable = true;
                _loggedUnavailable = false;
                _ongoingCheck = null;
            }
            return true;
        }
        catch (Exception)
        {
            lock (_gate)
            {
                if (!_loggedUnavailable)
                {
                    MyLogger.logger.Warning("[Typesense] Desconectado en {Url}. Sincronización omitida.", _url);
                    _loggedUnavailable = true;
                }
                _lastAvailable = false;
                _ongoingCheck = null;
            }
            return false;
        }
    }
}
