using UnityEngine;

namespace PRIRONOR.Magia;

// autodestrucción de un efecto de mundo tras unos segundos: con ZNetView válido lo borra su dueño vía ZNetScene;
// sin él, se destruye localmente.
public class VfxTemporal : MonoBehaviour
{
    public float Segundos = 15f;
    private float _t;
    private ZNetView _nv;

    private void Awake() => _nv = GetComponent<ZNetView>();

    private void Update()
    {
        _t += Time.deltaTime;
        if (_t < Segundos) return;
        var nv = _nv;
        // A non-owner never destroys the object. It keeps checking every frame until it becomes
        // the owner or the object is removed.
        if (nv != null && nv.IsValid())
        {
            if (nv.IsOwner()) ZNetScene.instance?.Destroy(gameObject);
        }
        else Destroy(gameObject);
    }
}
