/*
 * Lists three connection choices, each with a display label given by ModeLabel.
 */
namespace SeggerEDP;

public enum ConnectionMode
{
    [ModeLabel("USB (automatic)")]
    USBAuto = 0,

    [ModeLabel("USB (specific S/N)")]
    USBSpecific,

    [ModeLabel("TCP/IP")]
    Remote
}
