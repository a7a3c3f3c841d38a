using System;
using System.IO;
using Dravidor.Core.Settings;
using Dravidor.IDE.Framework.Languages.EditorExtensions;
using Xunit;

public class PreferenceTests : IDisposable
{
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "GardaTecPrefs-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		if (Directory.Exists(_Dir))
			Directory.Delete(_Dir, true);
	}

	[Fact]
	public void StoresThePreferencesAndReadsThemBack()
	{
		var store = new PreferenceProvider(_Dir).GetPreferences<ChangeReviewPreferences>();
		Assert.False(store.Value.ShowSplitView);
		int notified = 0;
		store.ValueChanged += (sender, e) => notified += e.NewValue.ShowSplitView ? 1 : 0;

		var prefs = store.MarkUnsaved();
		prefs.ShowSplitView = true;
		prefs.ConfirmAllOnSave = YesNoAsk.Yes;
		store.NotifyValueChanged();
		Assert.Equal(1, notified);
		Assert.True(store.TrySaveIfDirty());
		Assert.False(store.TrySaveIfDirty());

		var reread = new PreferenceProvider(_Dir).GetPreferences<ChangeReviewPreferences>().Value;
		Assert.True(reread.ShowSplitView);
		Assert.Equal(YesNoAsk.Yes, reread.ConfirmAllOnSave);
	}

	[Fact]
	public void ADamagedFileGivesTheDefaults()
	{
		Directory.CreateDirectory(_Dir);
		File.WriteAllText(Path.Combine(_Dir, typeof(ChangeReviewPreferences).FullName + ".xml"), "<ChangeReviewPreferences><ShowSplitView>");
		var provider = new PreferenceProvider(_Dir);
		Assert.False(provider.GetPreferences<ChangeReviewPreferences>().Value.ShowSplitView);
		Assert.Same(provider.GetPreferences<ChangeReviewPreferences>(), provider.GetPreferences<ChangeReviewPreferences>());
	}
}
