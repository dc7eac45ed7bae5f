/*
 * Replays a recorded ride as a translucent capsule that snaps to each frame's position and
 * rotation as its timestamp passes, then removes itself one second after the last frame.
 * Initialize must run right after AddComponent, because an Update with no frames destroys the
 * object.
 */
using UnityEngine;

namespace ShieldSledding;

internal sealed class GhostPlayback : MonoBehaviour
{
    private GhostFrame[] _frames;
    private int _index;
    private float _startTime;
    private Material _material;

    internal void Initialize(GhostFrame[] frames)
    {
        _frames = frames;
        _index = 0;
        _startTime = Time.time;
        _material = TryCreateGhostVisual(transform);
    }

    /// <summary>Gives the material made for the ghost, which goes with it, or null without a visual.</summary>
    private static Material TryCreateGhostVisual(Transform parent)
    {
        var shader = FindGhostShader();
        if (shader == null)
            return null;

        // The capsule primitive is scaled to 0.5 × 0.9 × 0.5, about 1.8 tall, and its collider is
        // removed so the ghost collides with nothing.
        var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.transform.SetParent(parent, false);
        body.transform.localScale = new Vector3(0.5f, 0.9f, 0.5f);
        var col = body.GetComponent<Collider>();
        if (col != null)
            Destroy(col);

        var renderer = body.GetComponent<Renderer>();
        if (renderer == null)
        {
            Destroy(body);
            return null;
        }

        var mat = new Material(shader);
        var ghostColor = new Color(0.4f, 0.8f, 1f, 0.35f);
        if (mat.HasProperty("_Color"))
            mat.SetColor("_Color", ghostColor);
        else
            mat.color = ghostColor;
        renderer.material = mat;
        return mat;
    }

    private static Shader FindGhostShader()
    {
        string[] candidates =
        {
            "Custom/StandardClear",
            "Custom/StandardDoubleSided",
            "Unlit/Color",
            "Sprites/Default"
        };
        foreach (var name in candidates)
        {
            var shader = Shader.Find(name);
            if (shader != null)
                return shader;
        }

        return null;
    }

    private void Update()
    {
        if (_frames == null || _frames.Length == 0)
        {
            Destroy(gameObject);
            return;
        }

        var elapsed = Time.time - _startTime;
        // Advances to the last frame whose time has passed, with no interpolation; e.g. frames at
        // 0, 0.02 and 0.04 with 0.03 elapsed show the 0.02 frame.
        while (_index < _frames.Length - 1 && _frames[_index + 1].Time <= elapsed)
            _index++;

        var frame = _frames[_index];
        transform.SetPositionAndRotation(frame.Position, frame.Rotation);

        if (_index >= _frames.Length - 1 && elapsed > _frames[_frames.Length - 1].Time + 1f)
            Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // The material was created with new Material and is not freed along with the GameObject,
        // so it is destroyed here.
        if (_material != null)
            Destroy(_material);
    }
}
