namespace BusinessLayer.Snapshots.Constants
{
    /// <summary>
    /// The sections of a snapshot (each read through its own WMI select)
    /// </summary>
    public enum SnapSectionType
    {
        SNAP_LOC_DRIVES,
        SNAP_NET_DRIVES,
        SNAP_ENVS,
        SNAP_SYS_ENVS,
        SNAP_PRINTERS,
        SNAP_NET_CONNS,
        SNAP_NET_ADAPTERS,
        SNAP_REGISTRY,
        SNAP_NETWORK_DRIVES,
        SNAP_SERVICES
    }
}
