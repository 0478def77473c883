/*
 * MonoBehaviour with no members, so attaching it adds no behaviour of its own.
 */
using ElroMex;
using UnityEngine;
using Character = global::ElroMex.Character;

public class InstaKill : MonoBehaviour
{

}
