/*
 * Holds only the Tool it was built for; MainViewModel uses it for any tool Id it has no case for.
 */
using JaldeVik.Models;

namespace JaldeVik.ViewModels;

public class NotImplementedToolViewModel : ViewModelBase
{
    private Tool _tool;

    public Tool Tool
    {
        get => _tool;
        set => SetProperty(ref _tool, value);
    }

    public NotImplementedToolViewModel(Tool tool)
    {
        Tool = tool;
    }
}
