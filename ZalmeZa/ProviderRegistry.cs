/*
 * Connects every live scope with every live host binding. Creating either kind of handle pairs it
 * with all existing handles of the other kind, and disposing a handle releases those pairings. For
 * each pair, the binding gets its host's service through the provider function and lets the
 * scope's factory build a TDisposable from that service. It then keeps the subscription the
 * service returns. OnScopeChanged runs before each handle joins or leaves its set.
 */
using System;
using System.Collections.Generic;

public class ProviderRegistry<THost, TDisposable, TServiceInterface, IConcreteService> : IScopeFactory<TServiceInterface, TDisposable> where TDisposable : IDisposable where IConcreteService : class, ISubscriptionScope<TDisposable>, TServiceInterface
{
    readonly Func<THost, IConcreteService> _ServiceProvider;

    /// <summary>
    /// These sets hold the live bindings and scopes; each side's constructor and Dispose update
    /// them.
    /// </summary>
    HashSet<ProviderBinding> _Clients = new HashSet<ProviderBinding>();
    HashSet<ScopeToken> _Proxies = new HashSet<ScopeToken>();

    public ProviderRegistry(Func<THost, IConcreteService> serviceProvider)
    {
        _ServiceProvider = serviceProvider;
    }

    protected virtual void OnScopeChanged()
    {
    }

    public IDisposable CreateScope(IResourceFactory<TServiceInterface, TDisposable> factory)
    {
        return new ScopeToken(this, factory);
    }

    public IDisposable Bind(THost host)
    {
        return new ProviderBinding(this, host);
    }

    class ScopeToken : IDisposable
    {
        ProviderRegistry<THost, TDisposable, TServiceInterface, IConcreteService> _Owner;
        public readonly IResourceFactory<TServiceInterface, TDisposable> Target;

        public ScopeToken(ProviderRegistry<THost, TDisposable, TServiceInterface, IConcreteService> owner, IResourceFactory<TServiceInterface, TDisposable> factory)
        {
            _Owner = owner;
            Target = factory;
            _Owner.OnScopeChanged();

            _Owner._Proxies.Add(this);

            // Pairs the new scope with every binding already registered.
            foreach (var c in owner._Clients)
                c.ApplyTo(this);
        }

        public void Dispose()
        {
            _Owner.OnScopeChanged();

            _Owner._Proxies.Remove(this);
            foreach (var c in _Owner._Clients)
            {
                c.Release(this);
            }
        }
    }

    class ProviderBinding : IDisposable
    {
        ProviderRegistry<THost, TDisposable, TServiceInterface, IConcreteService> _Owner;
        /// <summary>
        /// Holds one subscription handle per scope, disposed when that scope or this binding goes
        /// away.
        /// </summary>
        Dictionary<ScopeToken, IDisposable> _ClientServices = new Dictionary<ScopeToken, IDisposable>();
        THost _Host;
        IConcreteService _Service;

        public ProviderBinding(ProviderRegistry<THost, TDisposable, TServiceInterface, IConcreteService> owner, THost host)
        {
            _Owner = owner;
            _Owner.OnScopeChanged();
            _Owner._Clients.Add(this);
            _Host = host;
            foreach (var p in owner._Proxies)
                ApplyTo(p);
        }

        public void Dispose()
        {
            _Owner.OnScopeChanged();

            _Owner._Clients.Remove(this);
            foreach (var p in _Owner._Proxies)
            {
                Release(p);
            }
        }

        public void ApplyTo(ScopeToken proxy)
        {
            // The service is created lazily on the first pairing; a null service or a null factory
            // result skips the pairing and leaves nothing to release.
            if (_Service == null)
                _Service = _Owner._ServiceProvider(_Host);
            if (_Service == null)
                return;
            TDisposable service = proxy.Target.Create(_Service);
            if (service == null)
                return;
            _ClientServices[proxy] = _Service.Subscribe(service);
        }

        public void Release(ScopeToken proxy)
        {
            IDisposable svc;
            if (!_ClientServices.TryGetValue(proxy, out svc))
                return;
            _ClientServices.Remove(proxy);
            svc.Dispose();
            // Once the binding has no subscriptions left, its host service is released through
            // DisposeHelper.
            if (_ClientServices.Count == 0)
                DisposeHelper.Dispose(ref _Service);
        }
    }
}
