namespace RagdollOnHit
{
    // Body region of a muscle, as RagdollApi.RegionOf maps the muscle indices. Foot is a region of
    // its own that no index maps to. The names after it are the same regions under other names.
    public enum MuscleRegion
    {
        Unknown, Hips, LegL, LegR, Torso, Head, ArmL, ArmR, Foot,
        ArmLeft = ArmL, LeftArm = ArmL, LeftHand = ArmL,
        ArmRight = ArmR, RightArm = ArmR, RightHand = ArmR,
        LegLeft = LegL, LeftLeg = LegL,
        LegRight = LegR, RightLeg = LegR,
        Pelvis = Hips,
        Gut = Torso, Chest = Torso,
    }

    // How hard a hit was, by its damage; Wounded marks a reaction to an old wound rather than a hit.
    public enum HitTier { Zero, Light, Medium, Heavy, Wounded }
}
