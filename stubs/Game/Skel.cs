namespace Valheim.SettingsGui { public class KeyboardMouseSettings : UnityEngine.MonoBehaviour {} }
public class KeySetting {}
public class Player : Humanoid {} public class Humanoid : Character {} public class Character : UnityEngine.MonoBehaviour {}
public class ItemDrop : UnityEngine.MonoBehaviour { public class ItemData { public enum ItemType { None } } } 
public class ZInput { public void ResetKBMButtons(){} public void Load(){} public void Save(){} public void ApplyRebind(){} public void ResetToDefault(){} }
public class HitData {} public class ZNetView : UnityEngine.MonoBehaviour {}
public class Heightmap : UnityEngine.MonoBehaviour { public enum Biome { None } }
public class GameCamera : UnityEngine.MonoBehaviour { public void UpdateCameraShake(){} }
public class VisEquipment : UnityEngine.MonoBehaviour {}
public class ObjectDB : UnityEngine.MonoBehaviour {} public class ZDO {} public interface IDestructible {}
