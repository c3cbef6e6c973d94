using System;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Resources;

// Whether a downloaded file's signature is trusted, and by whom.
public sealed record SignatureCheck(bool IsTrusted, string Publisher);

// File if one was produced, else a Url for when the work has to happen somewhere else.
public sealed record DownloadOutcome(bool Ok, string Message, WinPath? File = null, Uri? OpenInstead = null);
