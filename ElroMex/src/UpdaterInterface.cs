/// <summary>
/// Contract for objects with opt-in Update, FixedUpdate and LateUpdate callbacks.
/// </summary>
public interface UpdaterInterface
{
  bool m_UseUpdate {get;}
  bool m_UseFixedUpdate {get;}
  bool m_UseLateUpdate {get;}
  void UpdateMe();
  void FixedUpdateMe();
  void LateUpdateMe();
}
