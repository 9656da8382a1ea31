/*
 * A WPF Page base class whose lifecycle and update hooks all do nothing until a subclass overrides
 * them.
 */
using System.Windows.Controls;

namespace Meltazo
{
  public class MeltazoPage : Page
  {
    public virtual void UnloadPage() {}

    public virtual void StopActivities() {}

    /// <summary>
    /// This base version ignores AUpdateNow.
    /// </summary>
    public virtual void ResetPage( bool AUpdateNow ) {}

    public virtual void ResetDeviceInfo() {}

    public virtual void UpdateFeature( MeltazoGroupID AGroupID, MeltazoControlID AID, bool AUpdateNow ) {}
  }
}
