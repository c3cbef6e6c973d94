using System;
using System.Collections.Generic;

namespace GarteVia.Core.Updates;

/// <summary>
/// The seams the update check runs through - and the place a test build or the
/// developer loop swaps a piece out.
/// </summary>
/// <param name="Feed">Where to ask; <see cref="HttpUpdateFeed"/> in production.</param>
/// <param name="Downloader">How to verify and fetch; see
/// <see cref="HttpsDownloader"/>.</param>
/// <param name="Files">Where downloads go and how they land.</param>
/// <param name="Launcher">How to hand control to the new version.</param>
/// <param name="DataFolderTrusted">Whether the data folder is one we
/// created.</param>
/// <param name="Running">The version asking.</param>
/// <param name="ExtraStartArgs">Appended to the launch line of whatever is
/// handed control.</param>
/// <param name="IsTest">Whether the running build is a test build.</param>
/// <param name="Keys">The publisher keys accepted - defaults to
/// <see cref="TrustedUpdateKeys.For"/> with the running version.</param>
public sealed record UpdateSources(
    IUpdateFeed Feed,
    IUpdateDownloader Downloader,
    IUpdateFiles Files,
    IUpdateLauncher Launcher,
    Func<bool> DataFolderTrusted,
    AppVersion Running,
    IReadOnlyList<string>? ExtraStartArgs = null,
    bool IsTest = false,
    IReadOnlyList<UpdateKey>? Keys = null)
{
    /// <summary>
    /// What accepts a manifest: the explicit set if given, otherwise the
    /// asker's own (see <see cref="TrustedUpdateKeys.For"/>).
    /// </summary>
    public IReadOnlyList<UpdateKey> TrustedKeys => Keys ?? TrustedUpdateKeys.For(Running);
}
