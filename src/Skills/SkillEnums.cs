namespace TAKSuccessor.Skills
{
    /// <summary>Built-in particle look of a skill or weapon (trail, burst, ring, drop). Default
    /// is the plain glow; None draws nothing.</summary>
    public enum VfxPreset { None, Default, Fire, Ice, Lightning, Wind, Holy, Explosion, StoneRing }

    /// <summary>How hit units look while a skill's longest timed effect lasts.</summary>
    public enum SkillLook { None, Burning, Frozen, Stone }

    /// <summary>Built-in procedural sound of a skill or weapon; the value seeds its noise.</summary>
    public enum SkillSound { None, Thunder, Rumble, Whoosh, Crackle, Chime, Nuke }

    /// <summary>What one effect of a skill does to whoever it lands on (see SkillEffect.amount).</summary>
    public enum EffectType { Damage, Burn, Slow, Freeze, Petrify, Buff, Heal, Push, Convert, Reveal, Cloak }

    /// <summary>How a skill gets to where it lands. Instant lands at once; cones and lines are
    /// always instant.</summary>
    public enum SkillDelivery { Instant, Projectile, MovingArea, Sky, Seeking, Ring, Channel }

    /// <summary>What a skill is aimed at: the caster, a unit, a spot on the ground, or a line or
    /// cone reaching out from the caster.</summary>
    public enum SkillTarget { Self, Unit, Ground, Line, Cone }

    /// <summary>Active skills are cast; passives ride on hits, auras pulse around the unit, and body
    /// skills are what a unit does to a body.</summary>
    public enum SkillKind { Active, Passive, Aura, Body }

    /// <summary>Whom a skill's area hurts or helps.</summary>
    public enum SkillHits { Enemies, Allies, Everyone }

    /// <summary>What a body skill does to a body: clean it up, raise the dead unit's own type, or
    /// raise the skill's raiseUnit.</summary>
    public enum BodyAction { CleanUp, RaiseSame, RaiseAs }

    /// <summary>How a sprite-sheet look is blended: alpha, or additive glow.</summary>
    public enum LookBlend { Normal, Glow }

    /// <summary>Which way a sprite-sheet look faces: the camera, or flat on the ground.</summary>
    public enum LookFacing { Camera, Ground }

    /// <summary>A weapon's shot: melee fires nothing, boulders and cannonballs are artillery, the
    /// rest fly as projectiles (a plain arrow unless bolt or seeking).</summary>
    public enum WeaponType { Melee, Arrow, Bolt, Seeking, Boulder, Cannonball }
}
