/*
 * Internal contract exposing one read-write string setting, JLinkDirectory, for implementers to
 * store.
 */
namespace SeggerEDP;

internal interface ISeggerPreferencesStore
{
    string JLinkDirectory { get; set; }
}
