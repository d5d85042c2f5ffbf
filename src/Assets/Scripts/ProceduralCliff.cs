/*
 * Builds a climbing wall from copies of one prefab, in horizontal bands of chunkHeight whose
 * layout depends only on the seed and the band's index. CreateMenuChunks lays down a fixed number
 * of bands locally for the menu and keeps them in menuPieces, so RemoveMenuChunks can destroy
 * them. On the server, Update builds and network-spawns the band each listed player stands in,
 * plus the bands just above and below it. Built bands are recorded in chunks so that each index is
 * built only once.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class ProceduralCliff : MonoBehaviour
{
    [Header("Cliff Settings")]
    public GameObject piecePrefab;
    public int seed;
    public float chunkHeight = 4.0f;
    public int columns = 5;
    public int rows = 2;
    public float cellSize = 2.0f;
    public float distance = 3.0f;

    [Header("Menu Settings")]
    public int menuChunkCount = 3;

    [Header("Players")]
    public List<GameObject> players = new List<GameObject>();

    private Dictionary<int, List<GameObject>> chunks = new Dictionary<int, List<GameObject>>();
    private List<GameObject> menuPieces = new List<GameObject>();

    public void CreateMenuChunks()
    {
        // Old menu pieces are destroyed first, so calling this again does not stack a second set.
        RemoveMenuChunks();
        chunks.Clear();
        players.Clear();

        for (int i = 0; i < menuChunkCount; i++)
        {
            menuPieces.AddRange(BuildChunk(i, false));
        }
    }

    public void RemoveMenuChunks()
    {
        foreach (GameObject piece in menuPieces)
        {
            Destroy(piece);
        }
        menuPieces.Clear();
    }

    void Update()
    {
        // Only the server builds bands here, since it spawns each piece to the network.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

        foreach (GameObject player in players)
        {
            if (player == null) continue;

            // With chunkHeight 4, y 9 gives band 2, so bands 1, 2 and 3 are built; a player at y
            // -1 gets only band 0, and one below -chunkHeight gets none.
            int current = Mathf.FloorToInt(player.transform.position.y / chunkHeight);
            for (int i = Mathf.Max(current - 1, 0); i <= current + 1; i++)
            {
                if (!chunks.ContainsKey(i))
                {
                    chunks[i] = BuildChunk(i, true);
                }
            }
        }
    }

    // A chunk is a band of the wall: a grid of overlapping pieces whose offsets and sizes come from the seed and the chunk's index.
    List<GameObject> BuildChunk(int index, bool spawn)
    {
        // Mixing the index into the seed gives each band its own repeatable sequence; the draws
        // below must keep their order, or every layout for a seed changes.
        System.Random random = new System.Random(seed ^ (index * 7919));
        List<GameObject> pieces = new List<GameObject>();
        float rowHeight = chunkHeight / rows;

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // Columns are centred on x 0 and jittered by up to a quarter cell: 5 columns of
                // cellSize 2 centre at -4, -2, 0, 2, 4, each moved up to ±0.5.
                float x = (column - (columns - 1) / 2.0f) * cellSize + (float)(random.NextDouble() - 0.5) * cellSize * 0.5f;
                // chunkHeight 4 and rows 2 give rowHeight 2, so band 1's rows centre at y 5 and 7,
                // each moved up to ±0.5.
                float y = index * chunkHeight + (row + 0.5f) * rowHeight + (float)(random.NextDouble() - 0.5) * rowHeight * 0.5f;
                float depth = 0.5f + (float)random.NextDouble();

                // Depth is 0.5 to 1.5, and centring at distance + depth/2 puts every piece's front
                // face at z = distance.
                GameObject piece = Instantiate(piecePrefab, new Vector3(x, y, distance + depth / 2), Quaternion.identity);
                piece.name = "Piece_" + index + "_" + pieces.Count;
                // Width and height are 1.5 to 2 times a cell, so neighbouring pieces overlap.
                piece.transform.localScale = new Vector3(cellSize * (1.5f + (float)random.NextDouble() * 0.5f), rowHeight * (1.5f + (float)random.NextDouble() * 0.5f), depth);

                if (spawn)
                {
                    // Menu pieces are not spawned and stay on this machine only.
                    piece.GetComponent<NetworkObject>().Spawn();
                }
                pieces.Add(piece);
            }
        }
        return pieces;
    }
}
