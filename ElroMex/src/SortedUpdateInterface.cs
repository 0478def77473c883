/// <summary>
/// Contract for objects updated through SortedUpdate, carrying an integer priority.
/// </summary>
public interface SortedUpdateInterface
{
  int SortedUpdatePriority {get;}
  void SortedUpdate();
}
