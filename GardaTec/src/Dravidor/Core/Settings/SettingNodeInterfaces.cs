using System.ComponentModel;

namespace Dravidor.Core.Settings
{
	/// <summary>
	/// A setting that an editor row shows and changes.
	/// </summary>
	public interface ISettingNode<T>
	{
		T Value { get; set; }
	}

	/// <summary>
	/// A setting that raises PropertyChanged for "Value" whenever its value changes.
	/// </summary>
	public interface INotifyValueChanged : INotifyPropertyChanged
	{
	}

	/// <summary>
	/// A heading that groups settings on a settings page; it has no value of its own.
	/// </summary>
	public interface ISettingCategoryNode
	{
	}
}
