using System;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;

internal partial class CSharpProjectLoader
{
	internal partial class ProjectHostConnection
	{
		/// <summary>
		/// Sends the request and gives the reply of the type it expects; a reply that reports an
		/// exception in the host is thrown here with the host's message.
		/// </summary>
		internal T SendRequest<T>(RemoteProjectRequest request) where T : RemoteProjectReply
		{
			var reply = SendRequest(request);
			if (reply is RemoteProjectReply.RemoteException remote)
				throw new Exception(remote.Summary);
			if (reply is T typed)
				return typed;
			throw new Exception(string.Format("Unexpected reply to '{0}': {1}", request.Summary, reply?.Summary));
		}
	}
}
