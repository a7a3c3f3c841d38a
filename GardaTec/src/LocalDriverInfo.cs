/// <summary>
/// Marks a chat service driver that comes with the product (such as the evaluation models) rather
/// than one for a cloud service; the model-import wizard does not list it among the cloud services.
/// </summary>
public interface LocalDriverInfo
{
}
