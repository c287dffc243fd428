/*
 * Gives every child mesh a planar UV mapping. The reference quad's XY extent maps each vertex into
 * 0 to 1, then U is negated and the result is written to three UV channels. The quad is then
 * destroyed unless KeepBounds is set.
 */
using UnityEngine;

namespace PELTALIN.Libraries
{
	public class PlannarMap : MonoBehaviour
	{
		public Transform ExternalRootQuad;
		public bool KeepBounds = false;

		void Awake()
		{
			if (ExternalRootQuad == null)
				ExternalRootQuad = transform;

			MeshFilter boundsFilter = ExternalRootQuad.GetComponent<MeshFilter>();
			Mesh boundsMesh = boundsFilter.mesh;

			if (boundsMesh.vertices.Length != 4)
				throw new System.Exception("Non-quad object was pointed out for plannar mapping");

			// Converting to Vector2 drops Z, so only the quad's local XY extent counts.
			Vector2 minDims = boundsMesh.bounds.min;
			Vector2 maxDims = boundsMesh.bounds.max;

			float xScale = maxDims.x - minDims.x;
			float yScale = maxDims.y - minDims.y;

			foreach(MeshFilter filter in GetComponentsInChildren<MeshFilter>())
			{
				Mesh mesh = filter.mesh;
				Vector3[] verts = mesh.vertices;
				Vector2[] uvs = new Vector2[verts.Length];

				for (int i = 0; i < verts.Length; i++)
				{
					Vector3 vert = verts[i];
					// With min x at -0.5 and xScale 1, a vertex at x 0.5 gets u 1, which the next
					// line turns into -1.
					uvs[i] = new Vector2( (vert.x - minDims.x) / xScale, (vert.y - minDims.y) / yScale );
					uvs[i].x = -uvs[i].x;
				}

				mesh.uv = uvs;
				mesh.uv2 = uvs;
				mesh.uv3 = uvs;
			}

			if (!KeepBounds)
				Destroy(ExternalRootQuad.gameObject);
		}
	}
}
