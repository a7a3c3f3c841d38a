/// <summary>
/// Something an outline augmenter adds to the navigation bar above an editor; the bar lists the
/// attachments it was given until their handles are disposed.
/// </summary>
public interface INavigationBarAttachment
{
}
