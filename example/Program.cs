// The host's part: lists the readers, connects, discovers, initializes, identifies, reads node
// properties, reads (and writes) a memory bank, finalizes and opens a memory module.
// Usage: Example [--interface NAME] [--port ID] [--bank HEX] [--address N] [--count N] [--write HEX]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommLayerInterface;
using NetworkLayout;
using NfcCommunication;

// Arguments are read in name/value pairs, so "--bank 1A2B" stores "1A2B" under "bank"; a last
// argument without a value is ignored, and a repeated name keeps its later value.
var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

var module = NfcCommunicationFactory.CreateNfcCommunicationModule();
// Both casts throw InvalidCastException unless the created module implements these interfaces.
var initialization = (ICommInitialization)module;
var discover = (IDiscover)module;

Console.WriteLine("Readers:");
foreach (var reader in NfcCommunicationFactory.GetConnectedReaders())
    Console.WriteLine($"  {reader.Type} '{reader.ReaderName}' {reader.UniqueId}");
Console.WriteLine("Interfaces:");
// Only the first group's first value is read, and an empty Groups or Values array throws here.
foreach (var item in module.Settings.Groups[0].Values[0].Items)
    Console.WriteLine($"  '{item.Name}' ports: {string.Join(", ", item.Items?[0].Items?.Select(p => p.Name) ?? new[] { item.Name })}");
Console.WriteLine($"USB interface detected: {module.IsUsbInterfaceDetected()}");

// Without --interface, the first connected interface is used; when there is none the name is null,
// and the check below ends the program.
var interfaceName = Option("interface", module.GetFirstConnectedInterface()?.Name);
var port = Option("port", module.GetPortOfFirstConnectedInterface()?.Name);
if (interfaceName == null || !module.FindSelectedPort(port, interfaceName))
{
    Console.WriteLine($"No reader '{interfaceName}' with port '{port}'");
    return;
}
module.Settings = module.ChangeInterfaceAndPortInSettings(interfaceName, port);
var status = module.Connect();
Console.WriteLine($"Connect {interfaceName} {port}: {status}; application '{module.GetApplication()}' id {module.GetApplicationUniqueId()}, version {module.GetVersion()}, hardware {module.GetHardwareVersion()}");
// Any status other than Detected disconnects and stops.
if (status != InterfaceConnectionStatus.Detected)
{
    module.Disconnect();
    return;
}

var root = new NetworkNode(ProtocolType.NFC);
discover.Discover(root);
// Only the root's first child is examined, and a child that is not a DeviceNode counts as no tag.
if (!(root.Nodes.FirstOrDefault() is DeviceNode device))
{
    Console.WriteLine("Discover: no tag");
    module.Disconnect();
    return;
}
Console.WriteLine($"Discover: tag found, {device.MemorybankType}");

// The handler is attached before the call, so an event raised during InitializeCommunication is
// still printed.
initialization.CommInitializationDone += (sender, e) => Console.WriteLine($"Initialize write session: {Describe(e)}");
initialization.InitializeCommunication(device, ReadWriteStatus.Write);
discover.Identify(root);
Console.WriteLine($"Identify: name '{device.Name}', version {device.Version}, type {string.Join(", ", device.DeviceType)}");

((INodeProperties)module).ReadNodeProperties(device);
// This cast throws InvalidCastException unless ReadNodeProperties left an NfcNodeInfo on the node.
var info = (NfcNodeInfo)device.NodeInfo;
Console.WriteLine($"Node properties: chip {((INodeProperties)module).GetUniqueChipId(device)}, code {Hex(info.TwelveNumberedCode)}, firmware revision {info.FirmwareRevision}, identifier {info.DeviceIdentifier}");

// The bank is parsed as hex and the address and count as decimal, so the defaults give bank
// 0x6437, address 5 and 16 bytes; byte.Parse throws for values above 255.
var bank = ushort.Parse(Option("bank", "6437"), NumberStyles.HexNumber);
var address = byte.Parse(Option("address", "5"));
Send(CommunicationMessageType.Read, null, byte.Parse(Option("count", "16")));
if (options.TryGetValue("write", out var hex))
{
    Console.WriteLine($"Mark bank {bank:X4} to write: {((IDirtyBytes)module).SetMemorybanksToWrite(device, new List<ushort> { bank }, new List<ushort> { bank })}");
    // Convert.FromHexString needs an even number of hex digits: "0A0B" gives two bytes, while
    // "0A0" throws a FormatException that nothing here catches.
    var data = Convert.FromHexString(hex);
    // The write sends a count of 0 and the data carries its own length; the read after it fetches
    // that many bytes from the same address to show what the bank now holds.
    Send(CommunicationMessageType.Write, data, 0);
    Send(CommunicationMessageType.Read, null, (byte)data.Length);
}

initialization.CommFinalizationDone += (sender, e) => Console.WriteLine($"Finalize: {Describe(e)}");
initialization.FinalizeCommunication(device);
Console.WriteLine($"Disconnect: {module.Disconnect()}");

// First throws InvalidOperationException when no listed reader has the unique id that
// GetConnectionStatus reports.
var selected = NfcCommunicationFactory.GetConnectedReaders().First(r => r.UniqueId == module.GetConnectionStatus().UniqueId);
var memory = NfcCommunicationFactory.CreateNfcMemoryModule(device, true, selected);
var versions = memory.GetMemoryBankVersions(device, bank, out var major, out var minor);
Console.WriteLine($"Memory module: bank {bank:X4} {versions.Result}, version {major}, last address {minor}");

// Builds one message from the captured device, bank and address, sends it, and prints the module's
// last message. Any exception is printed instead, so a failed read or write does not stop the
// later steps.
void Send(CommunicationMessageType type, byte[] data, byte count)
{
    var message = new CommunicationMessage { Node = device, Type = type, DC = bank, Addr = address, NrOfBytes = count, Data = data };
    try
    {
        module.Send(message);
        message = module.GetLastMessage();
        Console.WriteLine($"{type} bank {bank:X4} address {address}: {message.Result} {Hex(message.Data)}");
    }
    catch (Exception exception)
    {
        Console.WriteLine($"{type} bank {bank:X4} address {address}: {exception.Message}");
    }
}

// A null array prints as "-" instead of throwing.
static string Hex(byte[] data) => data == null ? "-" : Convert.ToHexString(data);

// InitializeFinalizeStatusEventArgs shows its status and its dirty banks as four hex digits, for
// example 25655 as 6437; any other StatusEventArgs shows Success or Failed plus a cancelled mark.
static string Describe(StatusEventArgs e) => e is InitializeFinalizeStatusEventArgs status
    ? $"{status.Status}, dirty banks: {string.Join(", ", status.DirtyMemoryBanks.Select(b => b.ToString("X4")))}"
    : $"{(e.Result ? "Success" : "Failed")}{(e.Cancelled ? " (cancelled)" : "")}";
