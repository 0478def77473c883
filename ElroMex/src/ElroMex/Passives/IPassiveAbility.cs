/*
 * Passive ability contract: initialise from data, apply to a character, remove.
 */
namespace ElroMex.Passives
{
  public interface IPassiveAbility
  {
    void Init(PassiveData data);
    void Apply(Character character);
    void Remove();
  }
}
