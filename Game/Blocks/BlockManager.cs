/*
 * Keeps up to 64 desktop blocks in step with the block entries in settings, which store each block
 * as absolute screen coordinates that the screen mapper turns into world positions. Rebuild clears
 * everything and respawns from settings, Add turns a world point into screen coordinates, appends
 * a new entry and spawns it, and Remove takes a block out of both the live list and settings. Each
 * spawned block is paired with its entry, registered with the hit tester and subscribed to Broke.
 * One mesh is shared by all blocks, a material and texture are built lazily per kind, and Dispose
 * releases them.
 */
using System;
using System.Collections.Generic;
using App.Domain;
using App.Game.Props;
using App.Game.Settings;
using App.Infrastructure.Overlay;
using App.Infrastructure.Win32;
using UnityEngine;
using Object = UnityEngine.Object;

namespace App.Game.Blocks
{
    public sealed class BlockManager : IDisposable
    {
        // 上限は「実装の都合」ではなく安全弁。無限に増やされてヒット判定・描画が破綻するのを防ぐ
        public const int MaxBlocks = 64;
        /// <summary>
        /// The per-kind arrays are indexed by (int)kind, so every kind cast must fall within 0 to
        /// KindCount-1.
        /// </summary>
        const int KindCount = 3;

        readonly PropLoader _loader = new PropLoader();
        readonly Transform _root;
        readonly List<Item> _items = new List<Item>();
        readonly ScreenMapper _screen;
        readonly AvatarHitTester _hit;
        readonly AppSettings _settings;

        // 単位キューブと、種別ごとに作ったマテリアル。種別が 3 つなのでマテリアルは最大 3 個で済む
        Mesh _mesh;
        readonly Material[] _materials = new Material[KindCount];
        readonly Texture2D[] _textures = new Texture2D[KindCount];

        // 「ブロックが誰かに叩かれて消えた」ことを知らせる。BlockManager が自分で消したときは出さない
        // 再構成を誘発して余計な保存が走らないようにするため
        public event Action Changed;

        /// <summary>
        /// Appended to each block's object name and only ever incremented, so names differ within
        /// this manager.
        /// </summary>
        int _serial;

        public int Count => _items.Count;

        public BlockManager(Transform parent, ScreenMapper screen, AvatarHitTester hitTester, AppSettings settings)
        {
            _screen = screen;
            _hit = hitTester;
            _settings = settings;
            var go = new GameObject("Blocks");
            go.transform.SetParent(parent, false);
            _root = go.transform;
        }

        /// <summary>
        /// Block edge in world units: blockSizePx is clamped to the allowed range, or 64 is used
        /// when settings is null, then divided by 100, so 64 px gives 0.64.
        /// </summary>
        float UnitWorld => Mathf.Clamp(_settings?.blockSizePx ?? 64, AppSettings.MinBlockSizePx, AppSettings.MaxBlockSizePx)
                           / 100f;

        // 座標系が動いたあと（ピッチ・オフセットの再調整）に置き場を貼り直す
        // ここは「見た目の位置」だけを直す。settings に書き戻す座標は絶対座標のまま変わらない
        public void Reposition()
        {
            if (_screen == null || !_screen.IsReady) return;
            float u = UnitWorld;
            foreach (var it in _items)
            {
                // A block destroyed elsewhere compares equal to null under Unity's rules and is
                // skipped.
                if (it.Block == null) continue;
                it.Block.SetSize(u);
                it.Block.SetWorldPosition(_screen.ToWorld(it.Entry.x, it.Entry.y));
            }
        }

        // settings.json の置き場を反映する
        // ここでは「起動時点の絶対座標」から世界座標を作る。以降キャラクターがどこへ動いても動かさない
        public void Rebuild()
        {
            // Clearing first makes a rebuild replace the existing blocks instead of duplicating
            // them.
            Clear();
            if (_settings == null || !_settings.blocksEnabled) return;
            if (_settings.blocks == null || _settings.blocks.Count == 0) return;
            // 座標系が確定する前に呼ばれたら置かない。起動直後の (0,0) に固まると後から動かしづらい
            if (_screen == null || !_screen.IsReady)
            {
                Debug.LogWarning("[Block] 座標系が未確定のまま Rebuild が呼ばれた。何も置かない");
                return;
            }
            foreach (var e in _settings.blocks)
            {
                if (e == null) continue;
                // Entries beyond the cap stay in settings but are not spawned.
                if (_items.Count >= MaxBlocks) break;
                Spawn(e);
            }
            Debug.Log($"[Block] {_items.Count} 個を配置した（1 辺 {_settings.blockSizePx}px）");
        }

        // ブロックを 1 個足す。クリック地点に置き settings.json にも座標で書き足す
        public DesktopBlock Add(Vector2 world) => Add(world, BlockKind.Question);

        public DesktopBlock Add(Vector2 world, BlockKind kind)
        {
            // Returns null when settings or the mapper is unavailable, so callers must check the
            // result.
            if (_settings == null || _screen == null || !_screen.IsReady) return null;
            if (!_settings.blocksEnabled)
            {
                Debug.LogWarning("[Block] blocksEnabled が false なので置かない。settings.json で true に戻すこと");
                return null;
            }
            if (_items.Count >= MaxBlocks)
            {
                Debug.LogWarning($"[Block] 上限 {MaxBlocks} 個に達している。増やす前に既存を消すこと");
                return null;
            }

            // 世界座標を画面座標に戻して保存する
            PointI p = _screen.ToScreen(world);

            var e = new BlockEntry {kind = BlockKinds.ToId(kind), x = p.X, y = p.Y};
            // The entry is appended before spawning and removed again if Spawn fails, so settings
            // never keeps an entry that has no visible block.
            _settings.blocks.Add(e);

            var it = Spawn(e);
            if (it == null)
            {
                _settings.blocks.Remove(e);
                return null;
            }

            Debug.Log($"[Block] {BlockKinds.ToId(kind)} を追加した S=({p.X},{p.Y}) 計 {_items.Count} 個");
            return it.Block;
        }

        // 叩いて消す。settings.json の記録からも外す（次回起動でも出ないように）
        public bool Remove(DesktopBlock block)
        {
            var it = Find(block);
            if (it == null) return false;

            // Unregisters from the hit tester and unsubscribes from Broke before destroying, so no
            // later callback reaches a dead block. Remove itself never raises Changed.
            _hit?.RemoveTarget(it.Block);
            if (it.Block != null) it.Block.Broke -= OnBroke;
            _settings?.blocks?.Remove(it.Entry);   // 叩いて消したものは保存もしない
            _items.Remove(it);
            DestroyObject(it.Block != null ? it.Block.gameObject : null);
            Debug.Log($"[Block] 消した。残り {_items.Count} 個");
            return true;
        }

        // ブロックの今の世界座標を画面座標に直して記録へ書き戻す。変わったときだけ true
        public bool CommitPosition(DesktopBlock block)
        {
            if (_screen == null || !_screen.IsReady) return false;
            var it = Find(block);
            if (it == null) return false;

            PointI p = _screen.ToScreen(it.Block.WorldPosition);
            // Reports false when the rounded screen position is unchanged, which lets callers skip
            // a save.
            if (it.Entry.x == p.X && it.Entry.y == p.Y) return false;
            it.Entry.x = p.X;
            it.Entry.y = p.Y;
            return true;
        }

        // 誰かが叩いて消した通知を受けて一掃する
        void OnBroke(DesktopBlock block)
        {
            if (block == null) return;
            var kind = block.Kind;

            // 破片を出す
            if (_mesh != null && _materials[(int)kind] != null)
                BlockDebris.Create(_root, _mesh, _materials[(int)kind], block.WorldPosition, block.Size);

            // Changed fires only when Remove found the block, so a repeated Broke for the same
            // block does nothing.
            if (Remove(block)) Changed?.Invoke();
        }

        // 種別の絵を返す
        public Texture2D Icon(BlockKind kind)
        {
            // Builds the assets on first use; the texture is stored before the material check, so
            // it can be returned even when material creation failed.
            EnsureAssets(kind);
            return _textures[(int)kind];
        }

        Item Find(DesktopBlock block)
        {
            if (block == null) return null;
            for (int i = 0; i < _items.Count; i++)
                if (ReferenceEquals(_items[i].Block, block)) return _items[i];
            return null;
        }

        // entry から 1 個ぶん生成して一覧へ入れる
        Item Spawn(BlockEntry entry)
        {
            // Missing fields are filled before Kind is read.
            entry.FillMissing();
            var kind = entry.Kind;
            if (!EnsureAssets(kind)) return null;

            // Names look like Block_<id>_<serial>. The serial advances only after the assets
            // exist.
            var block = DesktopBlock.Create(_root, kind, _mesh, _materials[(int)kind], UnitWorld, $"Block_{BlockKinds.ToId(kind)}_{_serial++}");
            block.SetWorldPosition(_screen.ToWorld(entry.x, entry.y));
            block.Broke += OnBroke;
            _hit?.SetTarget(block, block.gameObject);

            var it = new Item {Block = block, Entry = entry};
            _items.Add(it);
            return it;
        }

        // 種別の絵と板を用意する
        bool EnsureAssets(BlockKind kind)
        {
            if (_mesh == null) _mesh = BlockArt.CreateUnitCube();

            int k = (int)kind;
            // The material marks a kind as ready; if creation failed it stays null and the next
            // call tries again.
            if (_materials[k] != null) return true;

            _textures[k] = BlockArt.CreateTexture(kind);
            _materials[k] = _loader.CreateColored("Block_" + BlockKinds.ToId(kind), Color.white, _textures[k], BlockKinds.HasCutout(kind));
            if (_materials[k] == null)
            {
                Debug.LogError("[Block] マテリアルを作れなかった。ブロックは表示されない");
                return false;
            }
            return true;
        }

        void Clear()
        {
            foreach (var it in _items)
            {
                _hit?.RemoveTarget(it.Block);
                if (it.Block != null) it.Block.Broke -= OnBroke;
                // Unlike Remove, Clear leaves the settings entries untouched so Rebuild can
                // respawn them.
                DestroyObject(it.Block != null ? it.Block.gameObject : null);
            }
            _items.Clear();
        }

        public void Dispose()
        {
            Clear();
            // Textures and the mesh are owned here and destroyed below.
            _loader.Dispose();   // マテリアルはここで解放する
            for (int k = 0; k < _textures.Length; k++)
            {
                DestroyObject(_textures[k]);
                _textures[k] = null;
                _materials[k] = null;
            }
            DestroyObject(_mesh);
            // The root goes last, after its children have been handled.
            DestroyObject(_root != null ? _root.gameObject : null);
            _mesh = null;
        }

        static void DestroyObject(Object o)
        {
            if (o == null) return;
            // Destroy is deferred to the end of the frame in play mode; outside play mode it must
            // be DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Holds the live block together with the very entry object in settings, so CommitPosition
        /// and Remove edit or drop that same entry.
        /// </summary>
        sealed class Item
        {
            public DesktopBlock Block;
            public BlockEntry Entry;
        }
    }
}
