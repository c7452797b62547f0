/*
 * Tests drive the NFC module the way a host does, through NfcCommunicationFactory, against a tag
 * image that each test writes with TagFile.Device(n).Save() before it creates the module. The
 * helpers run in a fixed order: Connect opens a reader port, Discover finds the one device node
 * under an NFC root, Initialize opens a read or write session, and Send exchanges messages. Later
 * steps rely on the node and session from earlier ones. Module events go into the shared _events
 * list, and TagFile.Saved() shows what the module wrote back to the tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommLayerInterface;
using NetworkLayout;
using NfcCommunication;

/// <summary>One test for each job, through the factory as a host uses it.</summary>
public class JobTests
{
    /// <summary>
    /// Event names are stored in the order they were raised. xUnit creates a new instance for each
    /// test, so every test starts with an empty list.
    /// </summary>
    private readonly List<string> _events = new List<string>();

    /// <summary>
    /// The handler is attached before Connect so the status change made by Connect itself is
    /// recorded. The default port is "1001".
    /// </summary>
    private ICommHandler Connect(string port = "1001")
    {
        var module = NfcCommunicationFactory.CreateNfcCommunicationModule();
        module.ConnectionStatusChanged += (s, e) => _events.Add("connection " + e.Status);
        // The adjusted settings are assigned back to Settings before Connect, so the connection
        // uses the TagFile.Lcn interface and the chosen port.
        module.Settings = module.ChangeInterfaceAndPortInSettings(TagFile.Lcn, port);
        module.Connect();
        return module;
    }

    /// <summary>
    /// Single throws unless discovery added exactly one node under the root, so a test fails here
    /// if it finds none or several.
    /// </summary>
    private DeviceNode Discover(ICommHandler module)
    {
        var root = new NetworkNode(ProtocolType.NFC);
        ((IDiscover)module).DiscoveryDone += (s, e) => _events.Add("discovered");
        ((IDiscover)module).Discover(root);
        return (DeviceNode)root.Nodes.Single();
    }

    /// <summary>
    /// Captures the arguments of CommInitializationDone raised during the call, or returns null if
    /// the event was not raised by the time InitializeCommunication returns. Each call attaches a
    /// further handler with its own local.
    /// </summary>
    private StatusEventArgs Initialize(ICommHandler module, DeviceNode device, ReadWriteStatus status = ReadWriteStatus.Read)
    {
        StatusEventArgs done = null;
        ((ICommInitialization)module).CommInitializationDone += (s, e) => done = e;
        ((ICommInitialization)module).InitializeCommunication(device, status);
        return done;
    }

    /// <summary>
    /// The bank goes into DC, the start address into Addr and the byte count into NrOfBytes. The
    /// reply is then taken from GetLastMessage.
    /// </summary>
    private CommunicationMessage Send(ICommHandler module, DeviceNode device, CommunicationMessageType type, ushort bank, byte address, byte count, byte[] data = null)
    {
        // Every call subscribes one more handler, so later messages log "message" more than once;
        // the tests only check that it is present.
        module.MessageReceivedEvent += (s, e) => _events.Add("message");
        module.Send(new CommunicationMessage { Node = device, Type = type, DC = bank, Addr = address, NrOfBytes = count, Data = data });
        return module.GetLastMessage();
    }

    [Fact]
    public void ListsReadersInterfacesAndPorts()
    {
        TagFile.Device(4).Save();
        var module = NfcCommunicationFactory.CreateNfcCommunicationModule();

        // For this image, passing false makes the reader list one longer than the default call
        // does.
        Assert.Equal(3, NfcCommunicationFactory.GetConnectedReaders().Count);
        Assert.Equal(4, NfcCommunicationFactory.GetConnectedReaders(false).Count);
        Assert.Equal(new[] { "CR95HF", TagFile.Lcn }, module.Settings.Groups[0].Values[0].Items.Select(i => i.Name));
        // Both the reader name and the port names 1001 and 1002 appear here, while
        // FindSelectedPort matches only an existing port with its interface.
        Assert.Equal(new[] { "CR95HF", "1001", "1002" }, module.GetConnectedPorts().Select(p => p.Name));
        Assert.True(module.FindSelectedPort("1002", TagFile.Lcn));
        Assert.False(module.FindSelectedPort("1003", TagFile.Lcn));
        Assert.Equal("CR95HF", module.GetFirstConnectedInterface().Name);
        Assert.Equal("CR95HF", module.GetPortOfFirstConnectedInterface().Name);
    }

    [Fact]
    public void ConnectsToTheChosenReader()
    {
        TagFile.Device(4).Save();
        var module = Connect("1002");

        Assert.Equal(InterfaceConnectionStatus.Detected, module.GetConnectionStatus().InterfaceConnectionStatus);
        // The unique id reported for the application is the port name that was passed to Connect.
        Assert.Equal("1002", module.GetApplicationUniqueId());
        Assert.Equal(TagFile.Lcn, module.GetApplication());
        Assert.False(string.IsNullOrEmpty(module.GetVersion()));
        Assert.NotNull(module.GetHardwareVersion());
        // The check returns false and does not throw, even for a null node.
        Assert.False(((ICommInitialization)module).InitializationRequiresUserAction(null, out _, out _));
        Assert.True(module.Disconnect());
        Assert.Equal(InterfaceConnectionStatus.Unavailable, module.GetConnectionStatus().InterfaceConnectionStatus);
        // Connect and Disconnect each raise exactly one status change, in call order.
        Assert.Equal(new[] { "connection Detected", "connection Unavailable" }, _events);

        // The same module instance reports NotDetected once the image is saved without a tag.
        TagFile.Device(4).Save(withTag: false);
        Assert.Equal(InterfaceConnectionStatus.NotDetected, module.Connect());
    }

    [Fact]
    public void DetectsTheUsbInterface()
    {
        TagFile.Device(4).Save();
        Assert.True(NfcCommunicationFactory.CreateNfcCommunicationModule().IsUsbInterfaceDetected());
        // A different usb value in the image makes detection fail.
        TagFile.Device(4).Save(usb: "0001:0002");
        Assert.False(NfcCommunicationFactory.CreateNfcCommunicationModule().IsUsbInterfaceDetected());
    }

    [Fact]
    public void DiscoversTheTag()
    {
        TagFile.Device(1).Save();
        var device = Discover(Connect());

        // Device(1) is discovered with an Owp memory bank type and NfcNodeInfo attached.
        Assert.Equal(MemorybankType.Owp, device.MemorybankType);
        Assert.IsType<NfcNodeInfo>(device.NodeInfo);
        Assert.Contains("discovered", _events);
    }

    [Fact]
    public void IdentifiesTheDevice()
    {
        TagFile.Device(3).Save();
        var module = Connect();
        var device = Discover(module);
        // Identify runs after an initialized session. With a null argument it still fills in the
        // node that was discovered earlier.
        Initialize(module, device);
        ((IDiscover)module).IdentifyDone += (s, e) => _events.Add("identified");
        ((IDiscover)module).Identify(null);

        Assert.Equal("NFC Driver 35W", device.Name);
        Assert.Equal("3.12", device.Version);
        Assert.Equal(new[] { DeviceType.UMI }, device.DeviceType);
        Assert.Contains("identified", _events);
    }

    [Fact]
    public void InitializesAWriteSessionAndRefusesDirtyBanks()
    {
        var tag = TagFile.Device(5).Save();
        var module = Connect();
        var device = Discover(module);

        // A write session on Device(5) switches the node to Multi1 and enables sub memory banks.
        Assert.True(Initialize(module, device, ReadWriteStatus.Write).Result);
        Assert.Equal(MemorybankType.Multi1, device.MemorybankType);
        Assert.True(device.SupportsSubMemoryBanks);
        // The counter is attached after the first session, so it sees only the second Initialize.
        // A count of 1 shows one event per call.
        int raised = 0;
        ((ICommInitialization)module).CommInitializationDone += (s, e) => raised++;
        Assert.True(Initialize(module, device, ReadWriteStatus.Write).Result);
        Assert.Equal(1, raised);

        // These two cleared bits keep the four dirty bytes at an even count of zero bits, so the
        // image reads as valid and lists only bank 0x6437 as dirty.
        tag.Memory[TagFile.DirtyBits + 2] = 0xFE;
        tag.Memory[TagFile.DirtyBits] = 0x7F;
        tag.Save();
        // A dirty bank makes the write initialization fail with InitializeFinalizeStatusEventArgs
        // that name the dirty banks.
        var failed = Assert.IsType<InitializeFinalizeStatusEventArgs>(Initialize(module, device, ReadWriteStatus.Write));
        Assert.Equal(StatusResultValue.Failed, failed.Status);
        Assert.Equal(new ushort[] { 0x6437 }, failed.DirtyMemoryBanks);
    }

    [Fact]
    public async Task AbortStopsTheInitializationPolling()
    {
        var tag = TagFile.Device(4);
        // Bumping the byte at Sector1 breaks the header checksum (see RuleTests), so
        // initialization does not complete by itself.
        tag.Memory[TagFile.Sector1]++;
        tag.Save();
        var module = Connect();
        var device = Discover(module);

        // Initialization runs on a worker so the test can abort it. Up to 40 aborts at 50 ms
        // intervals are sent within 2000 ms.
        var initialization = Task.Run(() => Initialize(module, device));
        // Polling clears the flag when it starts, so the abort is repeated until it ends.
        for (int waited = 0; !initialization.IsCompleted && waited < 2000; waited += 50)
        {
            ((ICommInitialization)module).AbortInitialization();
            await Task.Delay(50);
        }

        Assert.True(initialization.IsCompleted);
        var done = await initialization;
        // An aborted initialization reports Result false together with Cancelled true.
        Assert.False(done.Result);
        Assert.True(done.Cancelled);
    }

    [Fact]
    public void ReadsAMemoryBank()
    {
        var tag = TagFile.Device(4).Save();
        var module = Connect();
        var device = Discover(module);
        Initialize(module, device);

        // Address 5 is the first data byte of a bank, and 0xFFFD occupies the second slot, so the
        // 8 bytes come from DataStart + Slot.
        var message = Send(module, device, CommunicationMessageType.Read, 0xFFFD, 5, 8);

        Assert.Equal(Result.Success, message.Result);
        Assert.Equal(tag.Memory.Skip(TagFile.DataStart + TagFile.Slot).Take(8), message.Data);
        Assert.Contains("message", _events);

        // Bank 0x0100 runs to the end of the image, so 62 bytes from address 5 are the last 62
        // bytes of the tag.
        var last = Send(module, device, CommunicationMessageType.Read, 0x0100, 5, 62);
        Assert.Equal(Result.Success, last.Result);
        Assert.Equal(tag.Memory.TakeLast(62), last.Data);
    }

    [Fact]
    public void WritesAMemoryBank()
    {
        TagFile.Device(2).Save();
        var module = Connect();
        var device = Discover(module);
        Initialize(module, device);

        // For writes the count is 0 and the data length decides what is written. In this image,
        // address 4 lands one byte into the third slot.
        var message = Send(module, device, CommunicationMessageType.Write, 0x0100, 4, 0, new byte[] { 0xAA, 0xBB });

        Assert.Equal(Result.Success, message.Result);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, TagFile.Saved().Skip(TagFile.DataStart + 2 * TagFile.Slot + 1).Take(2));
    }

    [Fact]
    public void MarksMemoryBanksToWrite()
    {
        TagFile.Device(4).Save();
        var module = Connect();
        var device = Discover(module);
        Initialize(module, device, ReadWriteStatus.Write);

        // Marking 0xFFFD clears bit 1 of the last dirty byte (0xFD), and the top bit of the first
        // byte drops to 0x7F so the count of cleared bits stays even.
        var result = ((IDirtyBytes)module).SetMemorybanksToWrite(device, new List<ushort> { 0xFFFD }, new List<ushort> { 0x6437, 0xFFFD });

        Assert.Equal(Result.Success, result);
        Assert.Equal(new byte[] { 0x7F, 0xFF, 0xFF, 0xFD }, TagFile.Saved().Skip(TagFile.DirtyBits).Take(4));
    }

    [Fact]
    public void FinalizesAWriteSession()
    {
        TagFile.Device(4).Save();
        var module = Connect();
        var device = Discover(module);
        Initialize(module, device, ReadWriteStatus.Write);
        ((IDirtyBytes)module).SetMemorybanksToWrite(device, new List<ushort> { 0xFFFD }, new List<ushort> { 0xFFFD });
        Send(module, device, CommunicationMessageType.Write, 0xFFFD, 5, 0, new byte[] { 1 });
        StatusEventArgs done = null;
        ((ICommInitialization)module).CommFinalizationDone += (s, e) => done = e;

        ((ICommInitialization)module).FinalizeCommunication(device);

        // Finalization sets bit 1 of the byte at Sector1 + 7 for the written bank 0xFFFD and
        // resets all dirty bytes to 0xFF.
        Assert.Equal(StatusResultValue.Success, Assert.IsType<InitializeFinalizeStatusEventArgs>(done).Status);
        var saved = TagFile.Saved();
        Assert.Equal(new byte[] { 0, 0, 0, 0x02 }, saved.Skip(TagFile.Sector1 + 4).Take(4));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, saved.Skip(TagFile.DirtyBits).Take(4));
    }

    [Fact]
    public void ReadsNodeProperties()
    {
        TagFile.Device(4).Save();
        var module = Connect();
        var device = Discover(module);
        Initialize(module, device);
        var properties = (INodeProperties)module;
        properties.NodePropertiesChanged += (s, e) => _events.Add("properties");

        properties.ReadNodeProperties(device);

        var info = (NfcNodeInfo)device.NodeInfo;
        Assert.True(properties.SupportsPropertyReading(device));
        // These values are those stored in the Device(4) image; GetUniqueChipId returns the same
        // identifier as NodeInfo.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0x12 }, info.TwelveNumberedCode);
        Assert.Equal(0x012A, info.FirmwareRevision);
        Assert.Equal("04A1B2C3D4E5F6", info.DeviceIdentifier);
        Assert.Equal(info.DeviceIdentifier, properties.GetUniqueChipId(device));
        Assert.True(info.PropertiesRead);
        Assert.Contains("properties", _events);
    }

    [Fact]
    public void OpensAMemoryModuleForANode()
    {
        var tag = TagFile.Device(5).Save();
        var device = Discover(Connect());
        // The memory module is given reader 1002, while the node was discovered through the
        // default port 1001.
        var reader = NfcCommunicationFactory.GetConnectedReaders().First(r => r.UniqueId == "1002");

        var memory = NfcCommunicationFactory.CreateNfcMemoryModule(device, true, reader);

        Assert.Equal(ResultValue.Success, memory.GetMemoryBankVersions(device, 0x0100, out var major, out var minor).Result);
        Assert.Equal((2, 16), (major, minor));
        Assert.Equal(ResultValue.Success, memory.WriteMemoryBank(device, 0x6437, 40, new byte[] { 9 }).Result);
        // Address 40 was written with 9. The next address, 41, is read unchanged from DataStart +
        // 36 (41 − 5), which shows that 0x6437 starts at DataStart.
        Assert.Equal(new byte[] { 9, tag.Memory[TagFile.DataStart + 36] }, memory.ReadMemoryBank(device, 0x6437, 40, 2).Data);
        int raised = 0;
        memory.ReadOwpCapabilitiesDone += (s, e) => raised++;
        memory.ReadOwpCapabilities(device, ReadWriteStatus.Read);
        memory.ReadOwpCapabilities(device, ReadWriteStatus.Read);
        // ReadOwpCapabilitiesDone is raised on every call, not only the first.
        Assert.Equal(2, raised);
    }
}
