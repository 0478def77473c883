/*
 * Drives one node of an upgrade tree. Its colour and toggled objects show whether its ability or
 * passive is owned, and its button's click action is rebuilt to match that state. Every node
 * registers in a static list, so inspecting one clears the flag on the others and a purchase can
 * refresh them all. A purchase goes through the parent SkillTree and is attempted only when the
 * node is clicked while it is already inspected and selected in the tree. Otherwise a click just
 * makes it the inspected selection.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex {
  public class UpgradeSelectionButton : MonoBehaviour
  {
    [SerializeField] private Sprite m_Symbol;
    [SerializeField] private UpgradeSelectionButton m_Prerequisite;
    [SerializeField] private AbilityData m_Ability;
    [SerializeField] private PassiveData m_Passive;
    [SerializeField] private int m_Loadout;
    [SerializeField] private int m_Cost;

    [SerializeField] private NODESIZE m_NodeSize;

    [SerializeField] private Graphic m_Graphic, m_Highlight;
    [SerializeField] private GameObject[] m_Toggles;

    AdvancedButton m_Button;
    SkillTree m_Tree;

    /// <summary>
    /// Shared by all nodes. Entries are added in Awake and removed in OnDestroy.
    /// </summary>
    static List<UpgradeSelectionButton> m_AllUpgrades = new List<UpgradeSelectionButton>();

    public AbilityData Ability => m_Ability;
    public PassiveData Passive => m_Passive;
    public int LoadoutIndex => m_Loadout;
    public int Cost => m_Cost;
    public Sprite Symbol => m_Symbol;
    public bool Inspecting { get; private set; }

    enum NODESIZE
    {
      SMALL,
      MEDIUM,
      LARGE
    }

    bool Available => 
      m_Prerequisite == null || (m_Prerequisite.m_Ability != null && ProgressionSelections.PurchasedAbilities.Contains(m_Prerequisite.m_Ability)) || (m_Prerequisite.m_Passive != null && ProgressionSelections.Passives.Contains(m_Prerequisite.m_Passive)) || Purchased;

    bool Purchased => (m_Ability != null && ProgressionSelections.PurchasedAbilities.Contains(m_Ability)) || (m_Passive != null && ProgressionSelections.Passives.Contains(m_Passive));

    void Awake()
    {
      m_Tree = GetComponentInParent<SkillTree>();
      m_Button = GetComponent<AdvancedButton>();

      m_AllUpgrades.Add(this);

      m_Button.OnSelectEvent.AddListener(() => 
      {
        foreach(var b in m_AllUpgrades)
        {
          b.Inspecting = false;
        }

        Inspecting = true;
        m_Tree.Select(this);
        UpdateClickEvent();
      });

      m_Button.OnDeselectEvent.AddListener(() =>
      {
        Inspecting = false;
        UpdateClickEvent();
      });

      // Without both graphics the size preset is skipped; the listeners above are already in
      // place.
      if (m_Graphic == null || m_Highlight == null)
        return;

      switch (m_NodeSize)
      {
        // Each preset makes the highlight 4 or 5 units wider than the graphic.
        case NODESIZE.SMALL:
          m_Graphic.rectTransform.sizeDelta = new Vector2(20, 20);
          m_Highlight.rectTransform.sizeDelta = new Vector2(24, 24);
          break;
        case NODESIZE.MEDIUM:
          m_Graphic.rectTransform.sizeDelta = new Vector2(32, 32);
          m_Highlight.rectTransform.sizeDelta = new Vector2(36, 36);
          break;
        case NODESIZE.LARGE:
          m_Graphic.rectTransform.sizeDelta = new Vector2(37, 37);
          m_Highlight.rectTransform.sizeDelta = new Vector2(42, 42);
          break;
        default:
          break;
      }
    }

    void OnEnable()
    {
      OnChange();
    }

    void OnDestroy()
    {
      m_AllUpgrades.Remove(this);
    }

    void OnChange()
    {
      UpdateClickEvent();

      // Owned nodes show their toggled objects and take one colour. Otherwise a second colour
      // marks nodes whose prerequisite is met and a third marks locked ones.
      if(Purchased)
      {
        foreach (var e in m_Toggles)
          e.SetActive(true);

        if (m_Graphic != null)
          m_Graphic.color = new Color(0.725f, 0.137f, 0f);
      }
      else
      {
        foreach (var e in m_Toggles)
          e.SetActive(false);

        if (m_Graphic != null)
          m_Graphic.color = Available ? new Color(0.706f, 0.525f, 0.392f) : new Color(0.22f, 0.184f, 0.165f);
      }
    }

    void UpdateClickEvent()
    {
      // RemoveAllListeners clears only listeners added from code, so ones set in the Inspector
      // stay. Without it, each rebuild would stack another handler.
      m_Button.onClick.RemoveAllListeners();

      // Owned or locked nodes only select, so clicking them never attempts a purchase.
      if (Purchased || !Available)
      {
        m_Button.onClick.AddListener(() => m_Tree.Select(this));
        return;
      }

      if(Inspecting)
      {
        m_Button.onClick.AddListener(() => 
        {
          // When the node is both inspected and the tree's selection, the click attempts Purchase
          // and picks the audio by its result. Every node is then refreshed, because a purchase
          // can change which dependents are available.
          if(m_Tree.Selected == this)
          {
            m_Button.PlayAudio(m_Tree.Purchase(this) ? "event:/UI/UI_Purchase" : "event:/UI/UI_InvalidPurchase");
            StartCoroutine(UpdateClickMethods());
          } else
          {
            m_Tree.Select(this);
          }
        });
      } else
      {
        // A click on a node that is not inspected only inspects and selects it, so the next click
        // can buy.
        m_Button.onClick.AddListener(() => 
        {
          foreach (var b in m_AllUpgrades)
          {
            b.Inspecting = false;
          }

          Inspecting = true;
          m_Tree.Select(this);
          StartCoroutine(UpdateClickMethods());
        });
      }
    }

    /// <summary>
    /// The only yield comes last, so StartCoroutine runs the whole refresh at once, within the
    /// click.
    /// </summary>
    IEnumerator UpdateClickMethods()
    {
      foreach (var b in m_AllUpgrades)
      {
        if (b.Purchased)
          continue;

        b.OnChange();
      }

      //Has to be done in two separate passes due to dependencies
      foreach (var b in m_AllUpgrades)
      {
        if (!b.Purchased)
          continue;

        b.OnChange();
      }
        
      yield return null;
    }
  }
}
