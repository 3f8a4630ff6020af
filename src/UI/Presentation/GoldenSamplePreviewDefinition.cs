/*
 * Checks and serves an asset that pairs a preview prefab with five pose clips and a bounding
 * envelope local to the prefab root. GetClip maps a pose to its serialized clip. ValidateData
 * checks the marker, the envelope, the prefab hierarchy and the clips without using the GPU.
 * ValidateForPlayback repeats those checks and then adds graphics-device and shader-support
 * checks. Each check throws InvalidOperationException at the first failure, so a call that returns
 * means every check passed. ValidateModel is internal static, so a prefab and a separate
 * presentation object are held to the same hierarchy rules.
 */
using System.Linq;
using UnityEngine;

namespace IxlaLix.Tactics.UI.Presentation;

public sealed class GoldenSamplePreviewDefinition : ScriptableObject
{
    /// <summary>
    /// Only these three exact strings, compared ordinally, pass ValidateData; any other value in
    /// authoringMarker, including its default, throws.
    /// </summary>
    public const string OwnedAuthoringMarker = "FULL-ALPHA-P1-02/FIRE-MAGE-FEMALE/ROOT-LOCAL/V1";
    public const string NativeMageControlAuthoringMarker = "FULL-ALPHA-P1-03A/NATIVE-MAGE/ROOT-LOCAL/V1";
    public const string NativeKnightControlAuthoringMarker = "FULL-ALPHA-P1-03B/NATIVE-KNIGHT/ROOT-LOCAL/V1";
    [SerializeField] private GameObject prefab;
    [SerializeField] private string authoringMarker = string.Empty;
    [SerializeField] private AnimationClip idle;
    [SerializeField] private AnimationClip move;
    [SerializeField] private AnimationClip cast;
    [SerializeField] private AnimationClip hit;
    [SerializeField] private AnimationClip defeat;
    [SerializeField] private Bounds rootLocalEnvelope;

    public GameObject Prefab => prefab;
    public Bounds RootLocalEnvelope => rootLocalEnvelope;

    public AnimationClip GetClip(GoldenSamplePose pose)
    {
        // Any value outside the five named poses, such as a cast integer, throws instead of
        // returning null. A named pose can still return null if its field is unassigned, and only
        // ValidateData rejects that.
        return pose switch
        {
            GoldenSamplePose.Idle => idle,
            GoldenSamplePose.Move => move,
            GoldenSamplePose.Cast => cast,
            GoldenSamplePose.Hit => hit,
            GoldenSamplePose.Defeat => defeat,
            _ => throw new System.ArgumentOutOfRangeException(nameof(pose)),
        };
    }

    public void ValidateData()
    {
        if (!System.StringComparer.Ordinal.Equals(authoringMarker, OwnedAuthoringMarker)
            && !System.StringComparer.Ordinal.Equals(authoringMarker, NativeMageControlAuthoringMarker)
            && !System.StringComparer.Ordinal.Equals(authoringMarker, NativeKnightControlAuthoringMarker))
            throw new System.InvalidOperationException("Golden sample descriptor is not the owned P1-02 root-local output.");
        // Size must be positive on every axis, so a flat or zero-size envelope fails even when all
        // its numbers are finite.
        if (!Finite(rootLocalEnvelope.center) || !Finite(rootLocalEnvelope.extents) || rootLocalEnvelope.size.x <= 0f || rootLocalEnvelope.size.y <= 0f || rootLocalEnvelope.size.z <= 0f)
            throw new System.InvalidOperationException("Golden sample needs a finite nonempty prefab-root-local pose envelope.");
        // Checks all eight corners, which are the center plus or minus the extents on each axis,
        // because finite parts can still add up past float range: center.x 3e38 plus extents.x
        // 1e38 gives infinity.
        for (var xs = -1; xs <= 1; xs += 2)
        {
            for (var ys = -1; ys <= 1; ys += 2)
            {
                for (var zs = -1; zs <= 1; zs += 2)
                {
                    if (!Finite(rootLocalEnvelope.center + Vector3.Scale(rootLocalEnvelope.extents, new Vector3(xs, ys, zs))))
                        throw new System.InvalidOperationException("Golden sample envelope overflows at a corner.");
                }
            }
        }
        // The name check runs only when a prefab is assigned; a null prefab falls through to
        // ValidateModel just below, which throws for it.
        if (System.StringComparer.Ordinal.Equals(authoringMarker, NativeMageControlAuthoringMarker)
            && prefab != null && !System.StringComparer.Ordinal.Equals(prefab.name, "NativeMageControl"))
        {
            throw new System.InvalidOperationException("Native Mage descriptor must reference its NativeMageControl prefab root.");
        }
        if (System.StringComparer.Ordinal.Equals(authoringMarker, NativeKnightControlAuthoringMarker)
            && prefab != null && !System.StringComparer.Ordinal.Equals(prefab.name, "NativeKnightControl"))
        {
            throw new System.InvalidOperationException("Native Knight descriptor must reference its NativeKnightControl prefab root.");
        }
        ValidateModel(prefab, false);
        // Distinct uses object equality, so the same clip in two slots fails here. Two unassigned
        // slots also count as duplicates and fail with this message before the per-clip null check
        // is reached.
        AnimationClip[] clips = { idle, move, cast, hit, defeat };
        if (clips.Distinct().Count() != clips.Length)
            throw new System.InvalidOperationException("Golden sample needs five distinct real clips.");
        foreach (var clip in clips)
        {
            // Each clip must be non-legacy and non-humanoid, have no root or motion curves, have a
            // finite positive length and carry no animation events.
            if (clip == null || clip.legacy || clip.humanMotion || clip.hasRootCurves
                || clip.hasGenericRootTransform || clip.hasMotionCurves || clip.hasMotionFloatCurves
                || !Finite(clip.length) || clip.length <= 0f || clip.events.Length != 0)
                throw new System.InvalidOperationException("Golden sample has a missing, empty, legacy or event-bearing clip.");
        }
    }

    public void ValidateForPlayback()
    {
        ValidateData();
        // Runs only after the GPU-free checks have passed. It then repeats ValidateModel with
        // requireGpu, so each material's shader must also report isSupported on the current
        // device.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            throw new System.InvalidOperationException("Golden sample playback requires an actual graphics device.");
        ValidateModel(prefab, true);
    }

    public void ValidateForPlayback(GameObject presentationPrefab)
    {
        // This asset's own prefab is fully validated first; the given object then gets the same
        // GPU-level model rules, and it may be a different instance.
        ValidateForPlayback();
        ValidateModel(presentationPrefab, true);
    }

    /// <summary>
    /// requireGpu only adds the shader.isSupported test; every other rule applies in both modes.
    /// </summary>
    internal static void ValidateModel(GameObject candidate, bool requireGpu)
    {
        if (candidate == null)
            throw new System.InvalidOperationException("Golden sample prefab/clone is missing or destroyed.");
        // Includes inactive children. The type comparison is exact, so subclasses such as
        // RectTransform are rejected, and a null entry is how a missing script shows up.
        foreach (var component in candidate.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
                throw new System.InvalidOperationException("Golden sample contains a missing script.");
            var type = component.GetType();
            if (type != typeof(Transform) && type != typeof(MeshFilter) && type != typeof(MeshRenderer)
                && type != typeof(SkinnedMeshRenderer) && type != typeof(Animator))
                throw new System.InvalidOperationException($"Golden sample contains forbidden component {type.FullName}.");
        }
        var animators = candidate.GetComponentsInChildren<Animator>(true);
        // Needs exactly one Animator, on the direct child named "Model", since Find with a plain
        // name searches only direct children. The root and that child must be active, and the
        // Animator must be enabled with a valid non-human avatar, no controller and root motion
        // off.
        if (animators.Length != 1 || animators[0].transform != candidate.transform.Find("Model")
            || !candidate.activeSelf
            || !animators[0].enabled || !animators[0].gameObject.activeSelf
            || animators[0].avatar == null || !animators[0].avatar.isValid
            || animators[0].avatar.isHuman || animators[0].isHuman
            || animators[0].runtimeAnimatorController != null || animators[0].applyRootMotion)
            throw new System.InvalidOperationException("Golden sample needs one valid Generic Model Animator, no controller/root motion.");
        // The component whitelist has already run, so each renderer here is a MeshRenderer or a
        // SkinnedMeshRenderer.
        var renderers = candidate.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            throw new System.InvalidOperationException("Golden sample has no render geometry.");
        foreach (var renderer in renderers)
        {
            Mesh mesh;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                mesh = skinned.sharedMesh;
                // IsChildOf also returns true for the transform itself, so bones may be the Model
                // transform or anything below it, but nothing outside it.
                if (skinned.rootBone == null || !skinned.rootBone.IsChildOf(animators[0].transform)
                    || skinned.bones.Length == 0 || skinned.bones.Any(bone
                        => bone == null || !bone.IsChildOf(animators[0].transform)))
                    throw new System.InvalidOperationException("Golden sample skin has missing or foreign bones.");
            }
            else
            {
                var filter = renderer.GetComponent<MeshFilter>();
                mesh = filter == null ? null : filter.sharedMesh;
            }
            // The mesh must be readable before mesh.vertices can be read; every vertex is then
            // scanned for NaN or infinity.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0
                || mesh.vertices.Any(vertex => !Finite(vertex)))
                throw new System.InvalidOperationException("Golden sample mesh must be readable, nonempty and finite.");
            var materials = renderer.sharedMaterials;
            // Every material slot must be filled and use the shader named exactly "Universal
            // Render Pipeline/Lit"; a renderer with no slots fails.
            if (materials.Length == 0
                || materials.Any(material => material == null || material.shader == null
                    || material.shader.name != "Universal Render Pipeline/Lit"
                    || (requireGpu && !material.shader.isSupported)))
                throw new System.InvalidOperationException("Golden sample needs its valid URP/Lit materials and actual GPU support for playback.");
        }
    }

    /// <summary>
    /// Rejects NaN and both infinities; the Vector3 overload below requires all three components to
    /// pass.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
}
