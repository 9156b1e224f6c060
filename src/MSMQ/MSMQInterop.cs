/*
 * Declares embedded COM interop types for the MSMQ management object: the QUEUE_STATE enum and a
 * trimmed IMSMQManagement interface. TypeIdentifier lets these local definitions stand in for the
 * interop assembly's types, matched by GUID and name. Warning 108 is disabled because members here
 * may hide inherited ones.
 */
namespace MSMQ
{
    #pragma warning disable 108

    /// <summary>
    /// Member order fixes the numeric values 0 through 7 that GetMsmqOutgoingQueueState casts from,
    /// so reordering would relabel the states.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("d7d6e071-dccd-11d0-aa4b-0060970debae", "MSMQ.QUEUE_STATE")]
    public enum QUEUE_STATE
    {
        MQ_QUEUE_STATE_LOCAL_CONNECTION,
        MQ_QUEUE_STATE_DISCONNECTED,
        MQ_QUEUE_STATE_WAITING,
        MQ_QUEUE_STATE_NEEDVALIDATE,
        MQ_QUEUE_STATE_ONHOLD,
        MQ_QUEUE_STATE_NONACTIVE,
        MQ_QUEUE_STATE_CONNECTED,
        MQ_QUEUE_STATE_DISCONNECTING,
    }

    /// <summary>
    /// An embedded COM interop type. The GUID, DispIds and vtable gaps (for the members left out)
    /// must match the native MSMQManagement interface, or calls will bind to the wrong members.
    /// </summary>
    [
        global::System.Runtime.InteropServices.TypeIdentifierAttribute(),
        global::System.Runtime.InteropServices.GuidAttribute("BE5F0241-E489-4957-8CC4-A452FCF3E23E"),
        global::System.Runtime.InteropServices.ComImport,
        global::System.Reflection.DefaultMemberAttribute("Init")]
    public interface IMSMQManagement
    {
        /// <summary>
        /// DispId 0 together with DefaultMember makes Init the default member. All three arguments
        /// are optional by-ref values marshalled as VARIANT structs.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(0)]
        void Init(
                [
                    global::System.Runtime.InteropServices.InAttribute(),
                    global::System.Runtime.InteropServices.OptionalAttribute,
                    global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
                ref object Machine,
                [
                    global::System.Runtime.InteropServices.InAttribute(),
                    global::System.Runtime.InteropServices.OptionalAttribute,
                    global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
                ref object PathName,
                [
                    global::System.Runtime.InteropServices.InAttribute(),
                    global::System.Runtime.InteropServices.OptionalAttribute,
                    global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
                ref object FormatName);

        /// <summary>
        /// Holds one skipped native slot between Init and Machine.
        /// </summary>
        void _VtblGap1_1();

        [global::System.Runtime.InteropServices.DispIdAttribute(2)]
        string Machine
        {

            [global::System.Runtime.InteropServices.DispIdAttribute(2)]
            [return:global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        [global::System.Runtime.InteropServices.DispIdAttribute(3)]
        int MessageCount
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(3)]
            get;
        }

        /// <summary>
        /// Holds two skipped native slots. DispIds 4 and 5 are likewise left undeclared, so IsLocal
        /// jumps from MessageCount's 3 to 6.
        /// </summary>
        void _VtblGap2_2();

        /// <summary>
        /// QueueState checks this before the late-bound State lookup and returns an empty string
        /// when it is true.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(6)]
        bool IsLocal
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(6)]
            get;
        }
    }

    #pragma warning restore 108
}
