/*
 * Provides one lazily created shared instance, reachable only through Instance because of the
 * private constructor. It shows modal forms and common dialogs, raising the system provider's
 * before-dialog-shown event before each one opens and returning the dialog result.
 */
using System.Windows;
using System.Windows.Forms;

using TubeContracts;


namespace TubeBase
{
  public class nqWindowManager
  {
    static nqWindowManager instance;
    nqWindowManager()
    {

    }
    public static nqWindowManager Instance
    {
      get
      {
        if (instance == null)
        {
          instance = new nqWindowManager();
        }
        return instance;
      }
    }



    public DialogResult ShowModal(Form formToShow)
    {
      GD.SystemProvider.RaiseBeforeDialogShownEvent();
      return formToShow.ShowDialog();
    }

    public DialogResult ShowModal(Form formToShow, Form owner)
    {
      GD.SystemProvider.RaiseBeforeDialogShownEvent();
      return formToShow.ShowDialog(owner);
    }

    public DialogResult ShowModal(CommonDialog dialog)
    {
      GD.SystemProvider.RaiseBeforeDialogShownEvent();
      return dialog.ShowDialog();
    }



  }

}
