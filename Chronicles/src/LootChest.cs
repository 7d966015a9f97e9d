/*
 * Network-spawned loot pickup holding either gold or an item. The server copies its initial*
 * template fields into server-written NetworkVariables on spawn, so those fields must be set
 * before spawning. Every instance registers itself in GameApp.Instance.chests by NetworkObjectId
 * and removes itself on despawn. Non-probe clients build a gold, pouch or chest model (plus glints
 * for chests), and pickup bounds are taken from it; Update shows the visuals only while the local
 * player is in the chest's zone.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Chronicles {
public partial class LootChest : NetworkBehaviour {
 /// <summary>
 /// Scale applied to the chest model; gold uses 50 and pouches are fitted to size instead.
 /// </summary>
 public const float VisualScale = 300f;
 public string ownerCharacter; public LootBeneficiary[] beneficiaries; public int shareStart;
 public bool collected; public ItemData item; public double expires;
 // Server template, copied into the replicated variables on spawn.
 [System.NonSerialized] public Vector3 initialPosition;
 [System.NonSerialized] public int initialZone;
 [System.NonSerialized] public double initialPublicAt;
 [System.NonSerialized] public FixedString64Bytes initialOwnerName;
 [System.NonSerialized] public ulong initialGold;
 /// <summary>
 /// Server write permission, so clients only read these values.
 /// </summary>
 public NetworkVariable<Vector3> Position = new(writePerm: NetworkVariableWritePermission.Server);
 public NetworkVariable<int> Zone = new(writePerm: NetworkVariableWritePermission.Server);
 public NetworkVariable<double> PublicAt = new(writePerm: NetworkVariableWritePermission.Server);
 public NetworkVariable<FixedString64Bytes> OwnerName = new(writePerm: NetworkVariableWritePermission.Server);
 public NetworkVariable<ulong> Gold = new(writePerm: NetworkVariableWritePermission.Server);
 public NetworkVariable<FixedString128Bytes> ItemName = new(writePerm: NetworkVariableWritePermission.Server);
 public NetworkVariable<FixedString512Bytes> ItemDescription = new(writePerm: NetworkVariableWritePermission.Server);
 public NetworkVariable<FixedString64Bytes> IconKey = new(writePerm: NetworkVariableWritePermission.Server);
 /// <summary>
 /// Gold above zero marks a gold pile, named with a thousands separator ("N0") instead of the item
 /// name.
 /// </summary>
 GameObject visual, glints; public bool IsGold => Gold.Value > 0; public string DisplayName => IsGold ? Gold.Value.ToString("N0") + " pokédólares" : ItemName.Value.ToString();
 public Bounds PickupBounds { get; private set; }
 public override void OnNetworkSpawn() {
  if (IsServer) { Position.Value = initialPosition; Zone.Value = initialZone; PublicAt.Value = initialPublicAt; OwnerName.Value = initialOwnerName; Gold.Value = initialGold;
   // Appends a count only above one, so a stack of 3 reads "Name x3"; a null item leaves the name
   // empty.
   ItemName.Value = item == null ? "" : item.DisplayName + (item.count > 1 ? " x" + item.count : "");
   ItemDescription.Value = item?.Description ?? ""; IconKey.Value = initialGold > 0 ? "gold" : ItemArt.Key(item); }
  // Runs on server and clients alike, placing the object at the replicated position.
  GameApp.Instance.chests[NetworkObjectId] = this; transform.position = Position.Value;
  // The server and probe instances create no visuals, so their pickup bounds fall back to the
  // default box.
  if (!IsServer && !GameApp.Instance.IsProbe) {
   var catalog = GameApp.Instance.catalog; bool isPouch = IsPouch && catalog.pouchVisual != null;
   // Gold wins over pouch, which wins over the plain chest.
   visual = Instantiate(IsGold ? catalog.goldVisual : isPouch ? catalog.pouchVisual : catalog.chestVisual, transform);
   visual.transform.localPosition = Vector3.zero;
   if (isPouch) {
    // Normalize whatever default size the model has.
    Bounds modelBounds = new(visual.transform.position, Vector3.zero);
    foreach (var renderer in visual.GetComponentsInChildren<Renderer>()) modelBounds.Encapsulate(renderer.bounds);
    // Scales the model to 0.5 units tall, so a 2-unit model gets 0.25; the 0.01 floor avoids
    // dividing by a flat model's zero height.
    float fitScale = 0.5f / Mathf.Max(0.01f, modelBounds.size.y);
    visual.transform.localScale *= fitScale;
    // Raises the model by the scaled gap between the chest's height and the model's lowest point,
    // so its base sits at the chest's height.
    visual.transform.localPosition = Vector3.up * (transform.position.y - modelBounds.min.y) * fitScale;
   } else visual.transform.localScale = Vector3.one * (IsGold ? 50f : VisualScale);
   if (!IsGold && !isPouch) glints = LootGlints.Create(transform);
  }
  // A 0.4-unit cube above the pivot gives a pickup area even with no visual.
  Bounds bounds = new(transform.position + Vector3.up * 0.2f, Vector3.one * 0.4f);
  if (visual != null) foreach (var renderer in visual.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(renderer.bounds);
  PickupBounds = bounds;
 }
 public override void OnNetworkDespawn() { if (GameApp.Instance != null) GameApp.Instance.chests.Remove(NetworkObjectId); }
 /// <summary>
 /// Visuals are hidden whenever there is no local player.
 /// </summary>
 void Update() { bool visible = GameApp.Instance.client?.Player != null && GameApp.Instance.client.Player.State.Value.zone == Zone.Value;
  if (visual != null) visual.SetActive(visible);
  if (glints != null) glints.SetActive(visible); }
}
}
