/*
 * Declares ReleaseOffer, a record describing one offered release with its hash, size and download
 * URL.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
namespace WorkRunner;
record ReleaseOffer(long Serial,string Version,string Mode,string Channel,string Sha256,long Size,string Url);
