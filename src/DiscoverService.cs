using NetworkLayout;
using System;

/// <summary>
/// Discovers the tag in the field of the reader and identifies it.
/// </summary>
internal interface DiscoverService
{
    event EventHandler DiscoverCompleted;

    event EventHandler IdentifyCompleted;

    void DiscoverDevices(NetworkNode rootNode);

    void Identify();
}
