/*
 * Plain property bags for update data, covering a channel's URL and public key, a payload with its
 * signature, and a release's version, package, SHA-256 hash and file map.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System;
using System.Security.Cryptography;

internal sealed class UpdateChannel{
 public string Url { get; set; }
 public string PublicKey { get; set; }
}
internal sealed class SignedUpdate{
 public string Payload { get; set; }
 public string Signature { get; set; }
}
internal sealed class UpdateRelease{
 public string Version { get; set; }
 public string Package { get; set; }
 public string Sha256 { get; set; }
 public Dictionary<string,string> Files { get; set; }
}
