/*
 * A connection contract that covers opening and reconnecting with host, port, timeout, endpoint,
 * credential, headers and protocol. It also creates credentials, reads and sets named options,
 * resolves endpoints, authenticates, sends packets, loads public or private blobs, computes
 * digests, encodes bytes, and exposes a native handle and its last error code.
 */
using System;
namespace DataProvider {
	internal interface IDatabaseWriter {
		void Open(string host, int port, int timeout, EndpointInfo endpoint, CredentialHandle credential, HeaderList headers, string protocol, int flags, string name);
		void SetRequestOptions(RequestOptions options);
		void SetTarget(string target);
    CredentialHandle CreateCredential(string name, byte[] data);
    CredentialHandle CreateCredential(string name, string data);
		void SetOption(string name, string value);
		EndpointInfo[] ResolveEndpoints(string host);
		IntPtr GetHandle();
		int GetLastError();
    string GetOption(string name, string defaultValue);
		Boolean HasOption(string name);
		string GetOption(string name);
    IPublicBlob LoadPublicBlob(string path, string password);
    string ComputeDigest(string algorithm, byte[] data);
    IPrivateBlob LoadPrivateBlob(string name, byte[] data);
    void Authenticate(string user, string password, string domain, int flags);
    void Authenticate(byte[] token, string user, string domain, int flags);
    /// <summary>
    /// Takes the same nine parameters, in the same order, as Open.
    /// </summary>
    void Reconnect(string host, int port, int timeout, EndpointInfo endpoint, CredentialHandle credential, HeaderList headers, string protocol, int flags, string name);
    void SendPacket(int type, byte[] data, string name);
    void Shutdown();
    void SetHandle(IntPtr handle);
    string Encode(byte[] data, long offset, int length, string format);
	}
}
