/*
 * Declares a remote symbol-resolution contract, and a host that exposes the current resolver and
 * raises a refresh notification.
 */
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using System;

public interface IRemoteSymbolResolver
{
	RemoteProjectReply.ResolvedSymbolGroup[] ResolveSymbols(string prerequisites, params RemoteProjectRequest.SymbolRequestGroup[] rq);
}

interface IResolverHost
{
	IRemoteSymbolResolver Resolver { get; }
	event Action ResolverRefreshed;
}
