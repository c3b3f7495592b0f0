// Stand-in for ROUNDS (Assembly-CSharp): blocking — the block window, its cooldown and the block event.
using System;
using UnityEngine;

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default }
}

// On a player: blocks when the block key is pressed and the cooldown (cooldown x cdMultiplier) is over;
// IsBlocking() holds for blockWindow seconds. On a card: the template (cdMultiplier multiplies the player's).
public class Block : MonoBehaviour
{
    public Action<BlockTrigger.BlockTriggerType> BlockAction;
    public float cooldown = 4f;
    public float cdMultiplier = 1f;
    public float blockWindow = 0.3f;
    internal CharacterData data;
    private float blockingUntil = float.MinValue;
    private float readyAt = float.MinValue;

    public float Cooldown() => cooldown * cdMultiplier;

    public bool IsOnCD() => Time.time < readyAt;

    internal void Ready() => readyAt = float.MinValue;

    public bool IsBlocking() => data != null && !data.dead && Time.time < blockingUntil;

    private void Update()
    {
        if (data != null && data.input != null && data.input.shieldWasPressed) TryBlock();
    }

    public void TryBlock()
    {
        if (data == null || data.dead || !data.isPlaying || data.isSilenced || IsOnCD()) return;
        blockingUntil = Time.time + blockWindow;
        readyAt = Time.time + Cooldown();
        BlockAction?.Invoke(BlockTrigger.BlockTriggerType.Default);
    }
}
