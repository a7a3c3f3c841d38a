/*
 * A two-way bindable text colour kept in step with a ColorPicker model: setting Color passes the
 * text to the model, and each colour the model reports is written back to Color as its string
 * form.
 */
using System.Windows;

namespace GardaTec.Controls
{
	/// <summary>
	/// Interaction logic for ColorPickerControl.xaml
	/// </summary>
	public partial class ColorPickerControl : System.Windows.Controls.UserControl
	{
		public ColorPickerControl()
		{
			// The model is created before InitializeComponent so it already exists while the
			// markup loads.
			Model = new ColorPicker();
			this.InitializeComponent();
			Model.ColorChanged += Model_ColorChanged;
		}

		private void Model_ColorChanged(System.Windows.Media.Color obj)
		{
			Color = obj.ToString();
		}

		public ColorPicker Model { get; }
		public static readonly DependencyPropertyBuilder<string> ColorProperty = DependencyPropertyBuilder<string>.Register<ColorPickerControl>(nameof(Color), default(string), PropertyFlags.BindsTwoWayByDefault);

		public string Color
		{
			get { return ColorProperty.GetValue(this); }
			set { ColorProperty.SetValue(this, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only changes to Color reach the model; a null value is passed on as null.
			if (((PropertyChangeFilter)ColorProperty).Matches(e.Property))
			{
				Model.SetColorFromText(e.NewValue as string);
			}
		}
	}
}
