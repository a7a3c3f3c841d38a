/*
 * Avalonia data template that reuses an existing control or loads a fresh one from Content, then
 * sets its DataContext to the data item. It matches items whose runtime type is assignable to
 * DataType, or any item when DataType is unset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Metadata;
using System;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	public class ConditionalDataTemplate : IDataTemplate, ITypedDataTemplate, IRecyclingDataTemplate
	{
		[DataType]
		public Type DataType { get; set; }

		[Content, TemplateContent]
		public object Content { get; set; }

		public Control Build(object param)
		{
			return Build(param, null);
		}

		public Control Build(object param, Control existing)
		{
			Control result = existing;
			if (result == null)
			{
				var tpl = TemplateContent.Load(Content);
				if (tpl == null)
					return null;
				result = tpl.Result;
			}

			if (result is StyledElement cse)
				cse.DataContext = param;

			return result;
		}

		public virtual bool Match(object data)
		{
			if (DataType == null)
				return true;
			// Once DataType is set, null data never matches.
			if(data!=null && DataType.IsAssignableFrom(data.GetType()))
				return true;
			return false;
		}
		
	}

	public class ConditionalDataTemplateCollection : DataTemplates
	{
	}
}
