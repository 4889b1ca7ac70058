// Stand-in for the game's own code: building a unit (ragdoll, skin, eyes, weapon) from its kind.
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

/// <summary>Builds the unit of a kind: root components, ragdoll rigs, skinned body, googly eyes and weapon.</summary>
internal static class UnitBuilder
{
    private enum Shape { Box, Capsule, Sphere }

    private struct Part
    {
        public string name; public int parent; public Vector3 pos; public Shape shape; public Vector3 size; public float mass;
        public Part(string name, int parent, Vector3 pos, Shape shape, Vector3 size, float mass)
        { this.name = name; this.parent = parent; this.pos = pos; this.shape = shape; this.size = size; this.mass = mass; }
    }

    // Indices: 0 hip, 1 torso, 2 head, 3 arm L, 4 arm R, 5 hand L, 6 hand R, 7 leg L, 8 leg R, 9 foot L, 10 foot R.
    private static Part[] Humanoid(string armWord, string handWord, float s)
    {
        return new[]
        {
            new Part("Hip", -1, new Vector3(0f, 1.0f, 0f) * s, Shape.Box, new Vector3(0.34f, 0.2f, 0.22f) * s, 12f),
            new Part("Torso", 0, new Vector3(0f, 1.35f, 0f) * s, Shape.Box, new Vector3(0.4f, 0.45f, 0.25f) * s, 20f),
            new Part("Head", 1, new Vector3(0f, 1.8f, 0f) * s, Shape.Sphere, new Vector3(0.3f, 0.3f, 0.3f) * s, 5f),
            new Part(armWord + "Left", 1, new Vector3(-0.3f, 1.38f, 0f) * s, Shape.Capsule, new Vector3(0.1f, 0.4f, 0.1f) * s, 3f),
            new Part(armWord + "Right", 1, new Vector3(0.3f, 1.38f, 0f) * s, Shape.Capsule, new Vector3(0.1f, 0.4f, 0.1f) * s, 3f),
            new Part(handWord + "Left", 3, new Vector3(-0.3f, 1.08f, 0f) * s, Shape.Sphere, new Vector3(0.12f, 0.12f, 0.12f) * s, 1.5f),
            new Part(handWord + "Right", 4, new Vector3(0.3f, 1.08f, 0f) * s, Shape.Sphere, new Vector3(0.12f, 0.12f, 0.12f) * s, 1.5f),
            new Part("LegLeft", 0, new Vector3(-0.12f, 0.7f, 0f) * s, Shape.Capsule, new Vector3(0.14f, 0.45f, 0.14f) * s, 6f),
            new Part("LegRight", 0, new Vector3(0.12f, 0.7f, 0f) * s, Shape.Capsule, new Vector3(0.14f, 0.45f, 0.14f) * s, 6f),
            new Part("FootLeft", 7, new Vector3(-0.12f, 0.25f, 0f) * s, Shape.Capsule, new Vector3(0.12f, 0.45f, 0.12f) * s, 4f),
            new Part("FootRight", 8, new Vector3(0.12f, 0.25f, 0f) * s, Shape.Capsule, new Vector3(0.12f, 0.45f, 0.12f) * s, 4f),
        };
    }

    private static readonly string[] Titles = { "Swordsman", "Archer", "Bomb Thrower", "Wolf", "Storm Caller", "Musketeer", "Medic", "Cannon Crew", "Fire Thrower" };
    // Rig masses by kind: archers, healers and throwers are slight, gun crews burly.
    private static readonly float[] Heft = { 1f, 0.85f, 0.95f, 1f, 0.85f, 0.95f, 0.8f, 1.25f, 0.9f };

    private static Material weaponMaterial;

    public static DataHandler Build(UnitKind kind, Team team, Vector3 position, Vector3 facing)
    {
        bool animal = kind == UnitKind.Animal;
        float s = animal ? 0.8f : 1f;
        string title = Titles[(int)kind];
        facing.y = 0f;
        if (facing.sqrMagnitude < 0.0001f) facing = team == Team.Red ? Vector3.forward : Vector3.back;

        GameObject root = new GameObject(title + " (" + team + ")");
        root.transform.position = position;
        root.transform.rotation = Quaternion.LookRotation(facing.normalized);

        Unit unit = root.AddComponent<Unit>();
        unit.Team = team;
        unit.unitBlueprint = new UnitBlueprint
        {
            name = title,
            cost = kind == UnitKind.Melee ? 120 : kind == UnitKind.Ranged ? 160 : kind == UnitKind.Explosive ? 220 : kind == UnitKind.Artillery ? 400 : 140
        };
        DataHandler data = root.AddComponent<DataHandler>();
        GeneralInput input = root.AddComponent<GeneralInput>();
        HealthHandler health = root.AddComponent<HealthHandler>();
        WeaponHandler weapons = root.AddComponent<WeaponHandler>();
        HoldingHandler holding = root.AddComponent<HoldingHandler>();
        MovementHandler movement = root.AddComponent<MovementHandler>();
        root.AddComponent<StandingHandler>().standHeight = 1.0f * s;
        RigidbodyHolder holder = root.AddComponent<RigidbodyHolder>();
        UnitColorHandler colors = root.AddComponent<UnitColorHandler>();
        root.AddComponent<Unity.Entities.GameObjectEntity>();
        health.Bind(data);
        unit.data = data;
        data.unit = unit; data.input = input; data.healthHandler = health; data.weaponHandler = weapons; data.allRigs = holder;
        data.maxHealth = data.health = kind == UnitKind.Melee ? 120f : kind == UnitKind.Animal ? 90f : 80f;
        if (animal) movement.movementSpeed = 4.5f;

        // The ragdoll.
        Part[] parts = animal ? Humanoid("FrontLeg", "FrontPaw", s) : Humanoid("Arm", "Hand", s);
        int rigLayer = LayerMask.NameToLayer("MainRig");
        Rigidbody[] rigs = new Rigidbody[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            Part p = parts[i];
            GameObject go = new GameObject(p.name);
            go.layer = rigLayer;
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = p.pos;
            go.transform.localRotation = Quaternion.identity;
            switch (p.shape)
            {
                case Shape.Box: go.AddComponent<BoxCollider>().size = p.size; break;
                case Shape.Sphere: go.AddComponent<SphereCollider>().radius = p.size.x * 0.5f; break;
                default:
                    CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                    cc.radius = p.size.x * 0.5f; cc.height = p.size.y; cc.direction = 1;
                    break;
            }
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = p.mass * s * Heft[(int)kind];
            rb.angularDrag = 2f;
            rigs[i] = rb;
        }
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].parent < 0) continue;
            Rigidbody parent = rigs[parts[i].parent];
            ConfigurableJoint j = rigs[i].gameObject.AddComponent<ConfigurableJoint>();
            j.connectedBody = parent;
            // The joint sits where the part meets its parent.
            Vector3 worldJoint = Vector3.Lerp(rigs[i].position, parent.position, 0.5f);
            j.anchor = rigs[i].transform.InverseTransformPoint(worldJoint);
            j.autoConfigureConnectedAnchor = true;
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
            j.lowAngularXLimit = new SoftJointLimit { limit = -60f };
            j.highAngularXLimit = new SoftJointLimit { limit = 60f };
            j.angularYLimit = new SoftJointLimit { limit = 40f };
            j.angularZLimit = new SoftJointLimit { limit = 40f };
            j.slerpDrive = new JointDrive { positionSpring = 300f * s, positionDamper = 10f };
        }
        for (int i = 0; i < rigs.Length; i++)
            for (int k = i + 1; k < rigs.Length; k++)
                Physics.IgnoreCollision(rigs[i].GetComponent<Collider>(), rigs[k].GetComponent<Collider>(), true);
        holder.AllRigs = rigs;
        data.hip = rigs[0]; data.mainRig = rigs[1]; data.head = rigs[2].transform;
        data.leftArm = rigs[3].transform; data.rightArm = rigs[4].transform;
        data.leftHand = rigs[5].transform; data.rightHand = rigs[6].transform;
        data.legLeft = rigs[7].transform; data.legRight = rigs[8].transform;
        data.footLeft = rigs[9].transform; data.footRight = rigs[10].transform;
        holding.leftHand = rigs[5]; holding.rightHand = rigs[6];

        GameObject forward = new GameObject("CharacterForward");
        forward.transform.SetParent(root.transform, false);
        forward.transform.position = rigs[0].position;
        forward.transform.rotation = root.transform.rotation;
        data.characterForwardObject = forward.transform;
        input.Direction = forward.transform;

        // The skin, eyes and team colour.
        Material mat = new Material(Shader.Find("Standard"));
        mat.name = "Unit " + team;
        mat.color = team == Team.Red ? new Color(0.8f, 0.22f, 0.2f) : new Color(0.22f, 0.36f, 0.85f);
        Skin(root, rigs, parts);
        Eyes(rigs[2].transform, s);
        colors.SetMaterial(mat);

        // The weapon.
        unit.m_AttackDistance = 1.6f; unit.m_PreferedDistance = 1.1f;
        Weapon weapon = null;
        switch (kind)
        {
            case UnitKind.Melee: weapon = Sword(holding, weapons, rigs[6]); break;
            case UnitKind.Ranged: weapon = Bow(holding, weapons, rigs[6], "Bow", Arrow(), 22f, 2.2f, 38f); unit.m_AttackDistance = 22f; unit.m_PreferedDistance = 16f; break;
            case UnitKind.Explosive: weapon = Bow(holding, weapons, rigs[6], "Bomb Sack", Bomb(), 12f, 3f, 14f); unit.m_AttackDistance = 12f; unit.m_PreferedDistance = 9f; break;
            case UnitKind.Lightning: weapon = Bow(holding, weapons, rigs[6], "Staff", Bolt(), 14f, 3f, 30f); unit.m_AttackDistance = 14f; unit.m_PreferedDistance = 10f; break;
            case UnitKind.Animal: weapon = Bite(rigs[2], weapons); unit.m_AttackDistance = 1.3f; unit.m_PreferedDistance = 0.9f; break;
            case UnitKind.Gun: weapon = Bow(holding, weapons, rigs[6], "Musket", MusketBall(), 24f, 1.6f, 120f); ((RangeWeapon)weapon).spread = 3f; unit.m_AttackDistance = 24f; unit.m_PreferedDistance = 18f; break;
            case UnitKind.Artillery: weapon = Bow(holding, weapons, rigs[6], "Cannon", Cannonball(), 30f, 5f, 26f); unit.m_AttackDistance = 30f; unit.m_PreferedDistance = 26f; break;
            case UnitKind.Fire: weapon = Bow(holding, weapons, rigs[6], "Fire Pot Sling", FirePot(), 12f, 2.5f, 15f); unit.m_AttackDistance = 12f; unit.m_PreferedDistance = 9f; break;
            // A healer carries no weapon: it keeps its distance behind the fighting.
            case UnitKind.Medic: unit.m_PreferedDistance = 9f; break;
        }
        unit.lowestAttackTimeOfWeapons = weapon != null ? weapon.internalCooldown : 1f;
        unit.attackCounter = UnityEngine.Random.Range(0f, unit.lowestAttackTimeOfWeapons);

        UnitAPI api = root.AddComponent<UnitAPI>();
        api.IsRangedUnit = weapon is RangeWeapon;
        api.Bind();

        data.Start();
        return data;
    }

    // A readable skinned body: one box per rig, each box's vertices bound wholly to that rig.
    private static void Skin(GameObject root, Rigidbody[] rigs, Part[] parts)
    {
        GameObject body = new GameObject("Body");
        body.transform.SetParent(root.transform, false);
        var verts = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var tris = new List<int>();
        Transform[] bones = new Transform[rigs.Length];
        Matrix4x4[] bind = new Matrix4x4[rigs.Length];
        for (int b = 0; b < rigs.Length; b++)
        {
            bones[b] = rigs[b].transform;
            bind[b] = bones[b].worldToLocalMatrix * body.transform.localToWorldMatrix;
            Vector3 h = parts[b].size * 0.5f;
            Vector3 c = body.transform.InverseTransformPoint(bones[b].position);
            int start = verts.Count;
            for (int k = 0; k < 8; k++)
            {
                verts.Add(c + new Vector3((k & 1) == 0 ? -h.x : h.x, (k & 2) == 0 ? -h.y : h.y, (k & 4) == 0 ? -h.z : h.z));
                weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
            }
            int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            for (int k = 0; k < faces.Length; k++) tris.Add(start + faces[k]);
        }
        Mesh mesh = new Mesh();
        mesh.name = "UnitBody";
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = bind;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bones;
        smr.rootBone = rigs[1].transform;
    }

    private static void Eyes(Transform head, float s)
    {
        EyeSpawner spawner = head.gameObject.AddComponent<EyeSpawner>();
        for (int side = -1; side <= 1; side += 2)
        {
            GameObject eye = new GameObject(side < 0 ? "GooglyEye_L" : "GooglyEye_R");
            eye.transform.SetParent(head, false);
            eye.transform.localPosition = new Vector3(0.06f * side, 0.04f, 0.14f) * s;
            GooglyEye g = eye.AddComponent<GooglyEye>();
            g.size = 0.06f * s;
            g.open = Disc(eye.transform, "Open", g.size, Color.white, 0f);
            g.closed = Disc(eye.transform, "Closed", g.size, new Color(0.3f, 0.2f, 0.2f), 0f);
            g.closed.SetActive(false);
            g.pupil = Disc(g.open.transform, "Pupil", 0.5f, Color.black, 0.3f).transform;
            g.eyeTarget = eye.transform.position + head.forward * 5f;
            spawner.spawnedEyes.Add(g);
        }
    }

    private static GameObject Disc(Transform parent, string name, float size, Color color, float z)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = name;
        Collider c = go.GetComponent<Collider>();
        if (c != null) UnityEngine.Object.DestroyImmediate(c);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, 0f, z);
        go.transform.localScale = new Vector3(size, size, size * 0.3f);
        go.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
        return go;
    }

    private static Material WeaponMaterial()
    {
        if (weaponMaterial == null) weaponMaterial = new Material(Shader.Find("Standard")) { name = "Weapon", color = new Color(0.6f, 0.6f, 0.62f) };
        return weaponMaterial;
    }

    private static Weapon Sword(HoldingHandler holding, WeaponHandler weapons, Rigidbody hand)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Sword";
        go.layer = LayerMask.NameToLayer("Weapon");
        go.transform.localScale = new Vector3(0.06f, 0.06f, 1.0f);
        go.GetComponent<Renderer>().sharedMaterial = WeaponMaterial();
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = 3f;
        Holdable h = go.AddComponent<Holdable>();
        h.rig = rb;
        MeleeWeapon w = go.AddComponent<MeleeWeapon>();
        w.rigidbody = rb;
        w.maxRange = 1.6f;
        w.internalCooldown = 1.1f;
        w.internalCounter = 1.1f;
        go.AddComponent<CollisionWeapon>().damage = 35f;
        holding.GrabObject(h, false, true);
        weapons.SetWeapon(w, HoldingHandler.HandType.rightHand);
        return w;
    }

    private static Weapon Bite(Rigidbody head, WeaponHandler weapons)
    {
        MeleeWeapon w = head.gameObject.AddComponent<MeleeWeapon>();
        w.rigidbody = head;
        w.maxRange = 1.3f;
        w.internalCooldown = 0.8f;
        w.internalCounter = 0.8f;
        w.swingSpeed = 6f;
        head.gameObject.AddComponent<CollisionWeapon>().damage = 22f;
        weapons.SetWeapon(w, HoldingHandler.HandType.rightHand);
        return w;
    }

    private static Weapon Bow(HoldingHandler holding, WeaponHandler weapons, Rigidbody hand, string name, GameObject projectile,
                              float range, float cooldown, float speed)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.layer = LayerMask.NameToLayer("Weapon");
        go.transform.localScale = new Vector3(0.08f, 0.5f, 0.08f);
        go.GetComponent<Renderer>().sharedMaterial = WeaponMaterial();
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = 1.5f;
        Holdable h = go.AddComponent<Holdable>();
        h.rig = rb;
        RangeWeapon w = go.AddComponent<RangeWeapon>();
        w.rigidbody = rb;
        w.maxRange = range;
        w.internalCooldown = cooldown;
        w.internalCounter = UnityEngine.Random.Range(0f, cooldown);
        w.projectileSpeed = speed;
        w.ObjectToSpawn = projectile;
        GameObject muzzle = new GameObject("ShootPosition");
        muzzle.transform.SetParent(go.transform, false);
        muzzle.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        w.SetShootPosition(muzzle.transform);
        holding.GrabObject(h, true, true);
        weapons.SetWeapon(w, HoldingHandler.HandType.rightHand);
        return w;
    }

    // Projectile and blast templates: inactive objects the weapons copy.
    private static GameObject arrow, bomb, blast, bolt, musketBall, cannonball, firePot;

    private static GameObject Template(string name, PrimitiveType shape, Vector3 scale)
    {
        GameObject go = GameObject.CreatePrimitive(shape);
        go.SetActive(false);
        go.name = name;
        Collider c = go.GetComponent<Collider>();
        if (c != null) UnityEngine.Object.DestroyImmediate(c);
        go.transform.localScale = scale;
        EngineLoop.MarkAsAsset(go);
        go.layer = LayerMask.NameToLayer("Projectile");
        go.GetComponent<Renderer>().sharedMaterial = WeaponMaterial();
        return go;
    }

    // A projectile as the game keeps it: flies, hits for damage and force, spawns what it carries
    // where it lands, and is known to the content database.
    private static GameObject Projectile(string name, PrimitiveType shape, Vector3 scale, float gravity, float damage, float force, ObjectToSpawn spawn)
    {
        GameObject go = Template(name, shape, scale);
        go.AddComponent<MoveTransform>().gravity = gravity;
        ProjectileHit ph = go.AddComponent<ProjectileHit>();
        ph.damage = damage;
        ph.force = force;
        if (spawn != null) ph.objectsToSpawn = new[] { spawn };
        go.AddComponent<TeamHolder>();
        DM.ContentDatabase.Instance().LandfallContentDatabase.AddProjectile(go);
        return go;
    }

    private static GameObject Arrow()
    {
        if (arrow != null) return arrow;
        return arrow = Projectile("Arrow", PrimitiveType.Cube, new Vector3(0.04f, 0.04f, 0.6f), 1f, 40f, 300f, null);
    }

    private static GameObject Bomb()
    {
        if (bomb != null) return bomb;
        blast = new GameObject("Bomb Explosion");
        blast.SetActive(false);
        Explosion e = blast.AddComponent<Explosion>();
        e.damage = 110f;
        e.radius = 3f;
        e.force = 600f;
        e.automatic = true;
        e.ignoreTeamMates = true;
        blast.AddComponent<RemoveAfterSeconds>().seconds = 3f;
        blast.AddComponent<TeamHolder>();
        // The blast's smoke: a second of dark puffs that drift up and thin out.
        GameObject smoke = new GameObject("Smoke");
        smoke.transform.SetParent(blast.transform, false);
        ParticleSystem ps = smoke.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        main.duration = 1f; main.loop = false;
        main.startLifetime = 2.5f; main.startSpeed = 1.5f; main.startSize = 2f; main.gravityModifier = -0.05f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 24f;
        smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = "Smoke", color = new Color(0.3f, 0.29f, 0.28f) };
        EngineLoop.MarkAsAsset(blast);

        return bomb = Projectile("Bomb", PrimitiveType.Sphere, new Vector3(0.25f, 0.25f, 0.25f), 1f, 10f, 200f,
            new ObjectToSpawn { objectToSpawn = blast, particleID = 1, spawnRotation = ObjectToSpawn.Rotation.Identity });
    }

    // A bolt whose strike jumps on to nearby enemies as chain lightning.
    private static GameObject Bolt()
    {
        if (bolt != null) return bolt;
        GameObject chain = new GameObject("Chain Lightning");
        chain.SetActive(false);
        chain.AddComponent<ChainLightning>();
        chain.AddComponent<RemoveAfterSeconds>().seconds = 1f;
        chain.AddComponent<TeamHolder>();
        EngineLoop.MarkAsAsset(chain);

        return bolt = Projectile("Lightning Bolt", PrimitiveType.Sphere, new Vector3(0.15f, 0.15f, 0.15f), 0f, 30f, 150f,
            new ObjectToSpawn { objectToSpawn = chain, spawnRotation = ObjectToSpawn.Rotation.Identity });
    }

    // A musket ball: small and fast.
    private static GameObject MusketBall()
    {
        if (musketBall != null) return musketBall;
        return musketBall = Projectile("Musket Ball", PrimitiveType.Sphere, new Vector3(0.05f, 0.05f, 0.05f), 0.2f, 55f, 250f, null);
    }

    // A cannonball: a heavy iron ball that hits hard.
    private static GameObject Cannonball()
    {
        if (cannonball != null) return cannonball;
        cannonball = Projectile("Cannonball", PrimitiveType.Sphere, new Vector3(0.3f, 0.3f, 0.3f), 1f, 150f, 1500f, null);
        Rigidbody rb = cannonball.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.mass = 20f;
        return cannonball;
    }

    // A fire pot: breaks where it lands and sets the game's fire on whoever stands there.
    private static GameObject FirePot()
    {
        if (firePot != null) return firePot;
        GameObject splash = new GameObject("Fire Splash");
        splash.SetActive(false);
        splash.AddComponent<SetOnFire>().effect = FireEffect.Asset();
        splash.AddComponent<TeamHolder>();
        EngineLoop.MarkAsAsset(splash);

        return firePot = Projectile("Fire Pot", PrimitiveType.Sphere, new Vector3(0.2f, 0.2f, 0.2f), 1f, 15f, 100f,
            new ObjectToSpawn { objectToSpawn = splash, spawnRotation = ObjectToSpawn.Rotation.Identity });
    }

}

/// <summary>
/// Builds the contact record a weapon's strike delivers to OnCollisionEnter. The engine stand-in's
/// Collision has no public constructor, so its fields are filled by name.
/// </summary>
internal static class GameCollisions
{
    private const System.Reflection.BindingFlags Inst = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;

    public static Collision Make(Rigidbody struck, Collider collider, Vector3 point, Vector3 normal, Vector3 relativeVelocity)
    {
        Collision c = new Collision();
        object contact = new ContactPoint();
        Set(contact, "m_Point", point);
        Set(contact, "m_Normal", normal);
        Set(contact, "m_Other", collider);
        Set(c, "m_Collider", collider);
        Set(c, "m_Rigidbody", struck);
        Set(c, "m_RelativeVelocity", relativeVelocity);
        Set(c, "m_Impulse", relativeVelocity * (struck != null ? struck.mass : 1f));
        Set(c, "m_Contacts", new[] { (ContactPoint)contact });
        return c;
    }

    private static void Set(object target, string field, object value)
    {
        System.Reflection.FieldInfo f = target.GetType().GetField(field, Inst);
        if (f != null) f.SetValue(target, value);
    }
}
