/*
 * Pairs a host factory with host settings so the pair can be compared, hashed and used as a key;
 * Resolve connects to RemoteHost through Service.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Commands;

public struct PortableTarget : IEquatable<PortableTarget>
{
    /// <summary>
    /// Both fields are settable, and since this is a struct, each copy changes on its own.
    /// </summary>
    private IRemoteHostFactory service;
    private RemoteHostSettings remoteHost;

    public PortableTarget(IRemoteHostFactory service, RemoteHostSettings remoteHost)
    {
        this.service = service;
        this.remoteHost = remoteHost;
    }

    public IRemoteHostFactory Service
    {
        get => service;
        set => service = value;
    }

    public RemoteHostSettings RemoteHost
    {
        get => remoteHost;
        set => remoteHost = value;
    }

    public IScopedResource Resolve()
    {
        return Service.Connect(RemoteHost);
    }

    public override string ToString() => $"PortableTargetDefinition {{ Service = {Service}, RemoteHost = {RemoteHost} }}";

    public static bool operator !=(PortableTarget left, PortableTarget right) => !(left == right);

    public static bool operator ==(PortableTarget left, PortableTarget right) => left.Equals(right);

    public override int GetHashCode()
    {
        // Hash and Equals both use the default comparers of the two fields, so equal targets hash
        // alike; the first hash is scaled by -1521134295 before the second is added.
        return EqualityComparer<IRemoteHostFactory>.Default.GetHashCode(service) * -1521134295 + EqualityComparer<RemoteHostSettings>.Default.GetHashCode(remoteHost);
    }

    public override bool Equals(object obj) => obj is PortableTarget other && Equals(other);

    public bool Equals(PortableTarget other)
    {
        return EqualityComparer<IRemoteHostFactory>.Default.Equals(service, other.service) && EqualityComparer<RemoteHostSettings>.Default.Equals(remoteHost, other.remoteHost);
    }

    /// <summary>
    /// Lets a target be split as var (service, host) = target.
    /// </summary>
    public void Deconstruct(out IRemoteHostFactory service, out RemoteHostSettings remoteHost)
    {
        service = Service;
        remoteHost = RemoteHost;
    }
}
