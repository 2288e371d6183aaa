/*
 * A record-level channel that reads and writes byte slices, with an overload that adds flags. It
 * is configured with a reader, host, protocol, server mode, endpoint, state, timeout, options,
 * blocking, validation and an IBinaryWriter sink, and can be closed or shut down with a force
 * flag.
 */
using System;
namespace DataProvider {
	internal interface IRecordWriter {
		Boolean IsOpen();
		int Read(byte[] buffer, int offset, int count);
		void Write(byte[] data, int offset, int count);
		void Write(byte[] data, int offset, int count, int flags);
		object GetContext();
		object GetSession();
		void SetReader(IByteBufferReader reader);
		void SetHost(string host);
		void SetProtocol(string protocol);
		void SetServerMode(Boolean enabled);
		void SetEndpoint(EndpointInfo endpoint);
		void SetState(object state);
		void SetTimeout(int timeout);
		void SetOptions(RecordOptions options);
		void SetBlocking(Boolean enabled);
		void SetValidate(Boolean enabled);
		void SetSink(IBinaryWriter sink);
		void Close();
		void Shutdown(Boolean force);
	}
}
