using System.IO;
using System.Xml.Serialization;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using Microsoft.CodeAnalysis;
using Xunit;

namespace MelriLor.Tests.Part002
{
	public class RequestReplyTests
	{
		static T RoundTrip<T>(T value)
		{
			var serializer = new XmlSerializer(typeof(T));
			using (var stream = new MemoryStream())
			{
				serializer.Serialize(stream, value);
				stream.Position = 0;
				return (T)serializer.Deserialize(stream);
			}
		}

		[Fact]
		public void RequestsAndRepliesRoundTripThroughTheirBaseSerializers()
		{
			var request = (RemoteProjectRequest.ResolveSymbols)RoundTrip<RemoteProjectRequest>(new RemoteProjectRequest.ResolveSymbols
			{
				Path = "/p/a.csproj",
				ProjectIndex = 2,
				UpdatedFiles = new[] { new RemoteProjectRequest.RequestedFileUpdate { FullPath = "/p/A.cs", UnsavedContents = new byte[] { 65, 66 } } },
				Requests = new[] { new RemoteProjectRequest.SymbolRequestGroup(RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolReferences, new[] { 4, 9 }) },
			});
			Assert.Equal("Resolving symbols in /p/a.csproj", request.Summary);
			Assert.Equal(2, request.ProjectIndex);
			Assert.Equal(new byte[] { 65, 66 }, request.UpdatedFiles[0].UnsavedContents);
			Assert.Equal(RemoteProjectRequest.ResolveSymbolRequestKind.LocateSymbolReferences, request.Requests[0].Kind);
			Assert.Equal(new[] { 4, 9 }, request.Requests[0].offsets);

			var reply = (RemoteProjectReply.SymbolsResolved)RoundTrip<RemoteProjectReply>(new RemoteProjectReply.SymbolsResolved
			{
				Symbols = new[] { new RemoteProjectReply.ResolvedSymbolGroup(0, new[] { new RemoteProjectReply.ResolvedSymbol(4, "N.C", SymbolKind.NamedType,
					new[] { new RemoteProjectReply.SymbolReference(RemoteProjectReply.ReferenceKind.Definition, "/p/A.cs", 10, 1, 6) }) }) },
			});
			Assert.Equal("Resolved 1 symbols", reply.Summary);
			var symbol = reply.Symbols[0].Symbols[0];
			Assert.Equal(SymbolKind.NamedType, symbol.Kind);
			Assert.Equal("N.C", symbol.FullName);
			Assert.Equal(6, symbol.References[0].CharOffset);
		}
	}
}
