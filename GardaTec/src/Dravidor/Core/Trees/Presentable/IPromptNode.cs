namespace Dravidor.Core.Trees.Presentable
{
	/// <summary>
	/// A node of the guideline, technique or edit-template trees, whose check box decides whether
	/// its text goes into the prompts.
	/// </summary>
	public interface IPromptNode
	{
		bool? GetIsChecked();
		void SetIsChecked(bool? value, bool refreshChildren);
	}
}
