/*
 * Navigation contract for opening settings, recent translations or welcome views, and for
 * quitting.
 */
namespace Belvoto.Core.ViewModels;

public interface IAppNavigator
{
    void ShowSettings();
    void ShowRecentTranslations();
    void ShowWelcome();
    void Quit();
}
