/*
 * Shows overlays for a list of selection view models and hides them again.
 */
using System.Collections.Generic;

namespace Belvoto.Core.ViewModels;

public interface ISelectionPresenter
{
    void ShowOverlays(IReadOnlyList<SelectionViewModel> viewModels);
    void HideOverlays();
}
