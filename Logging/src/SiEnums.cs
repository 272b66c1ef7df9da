namespace Logging
{
    /// <summary>
    /// SmartInspect packet types, in the log format's own numbering.
    /// </summary>
    public enum SiPacketType : ushort
    {
        LogEntryv2 = 4,
        Watchv2 = 5
    }

    /// <summary>
    /// The older name of the log entry packet. Its body is the same as SiPacketType.LogEntryv2.
    /// </summary>
    public enum SiLogEntryPacketType : ushort
    {
        Logv1 = 4
    }

    /// <summary>
    /// SmartInspect log entry types.
    /// </summary>
    public enum SiLogEntryType
    {
        Separator = 0,
        EnterMethod = 1,
        LeaveMethod = 2,
        Message = 100,
        Warning = 101,
        Error = 102,
        VariableValue = 105,
        Debug = 107,
        Verbose = 108,
        Fatal = 109,
        Text = 200,
        Binary = 201,
        Graphic = 202,
        System = 206
    }

    /// <summary>
    /// SmartInspect viewer ids: the viewer that shows an entry's data.
    /// </summary>
    public enum SiViewerId
    {
        None = -1,
        TitleViewer = 0,
        ListViewer = 2,
        ValueListViewer = 3,
        InspectorViewer = 4,
        BinaryViewer = 200,
        BitmapViewer = 400
    }

    /// <summary>
    /// SmartInspect watch types.
    /// </summary>
    public enum SiWatchType
    {
        String = 1,
        Integer = 2,
        Float = 3,
        Boolean = 4,
        Timestamp = 6,
        Object = 7
    }
}
