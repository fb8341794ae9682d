// Stand-in for the game: reads the pad for the local player each frame and hands the player its
// controls.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    public bool TakeInput() => m_character.TakeInput();

    private void Update()
    {
        if (m_character != Player.m_localPlayer) return;
        bool take = TakeInput();
        Vector2 s = take ? ZInput.GetJoyLeftStick() : Vector2.zero;
        m_character.SetControls(new Vector3(s.x, 0f, s.y),
            take && GameInput.Down("JoyAttack"), take && GameInput.Held("JoyAttack"),
            take && GameInput.Down("JoySecondaryAttack"), take && GameInput.Held("JoySecondaryAttack"),
            take && GameInput.Down("JoyBlock"), take && GameInput.Held("JoyBlock"),
            take && GameInput.Down("JoyJump"), take && GameInput.Held("JoyCrouch"),
            take && GameInput.Held("JoyRun"), false, take && GameInput.Down("JoyDodge"));
    }
}
