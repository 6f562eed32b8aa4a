namespace Pelritor.App.ViewModels;

public static class Choices
{
    /// <summary>Puts a value back when the selection cleared, so a picker over a partly loaded list snaps back instead of saving nothing; without this, opening Conversions while durations still loaded wiped the chosen encoder.</summary>
    public static bool Restore<T>(T? oldValue, T? newValue, Action<T> restore) where T : class
    {
        if (newValue is not null || oldValue is null)
        {
            return false;
        }

        restore(oldValue);
        return true;
    }
}
