/*
 * Slides a row of arrow images along the line from the first arrow's position to the last, in a
 * loop, and tints each arrow by how far along it is. Awake caches the start positions that
 * ResetAnimation restores, and BeginAnimation runs the coroutine that moves the arrows and
 * recolours them through UpdateColor.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

namespace PixelStarships
{
    public class TabLineAnimator : MonoBehaviour
{
	public GameObject[] lineArrows;
	public float animSpeed;
	public float colorSpeed;
	private Vector3[] positions;
	private float totalDist;
	private float animTime = 2f;

	public Vector4 startColor = new Vector4 (0.5f, 1f, -1f, 1f);
	public Vector4 targetColor = new Vector4 (0.9f, 1f, -1f, 1f);
	public Vector4 midColor = new Vector4 (1f, -2f, 1f, -1f);
	// Use this for initialization
	void Awake () {
		// Needs at least one arrow; the first and last cached positions become the two ends of the
		// path.
		positions = new Vector3[lineArrows.Length];
		for (int i = 0; i < lineArrows.Length; i++) {
			positions [i] = lineArrows [i].transform.localPosition;
		}

		totalDist = Vector3.Distance (positions [0], positions [lineArrows.Length - 1]);
		animSpeed = totalDist / animTime;
		colorSpeed = Vector4.Distance (startColor, targetColor) / animTime;
	}

	void Start(){}

	public IEnumerator ArrowAnimationHandler (){
		float[] progress = new float[lineArrows.Length];
		for (int i = 0; i < lineArrows.Length; i++) {
			// Staggers the start times evenly: with 4 arrows and animTime 2, the offsets are 0,
			// 0.5, 1 and 1.5.
			progress [i] = animTime / lineArrows.Length * i;
		}
		while(true){
			yield return null;
			for (int i = 0; i < lineArrows.Length; i++) {
				progress [i] += Time.fixedDeltaTime;
				lineArrows [i].transform.localPosition = Vector3.Lerp (positions [0], positions [lineArrows.Length - 1], progress [i] / animTime);
				UpdateColor (i);
				// After a full animTime the arrow snaps back to the start; Vector3.Lerp clamps t,
				// so the arrow rests at the end for that frame.
				if (progress [i] >= animTime) {
					progress [i] = 0f;
				}
			}
		}
	}

	public void BeginAnimation(){
		StopAnimation ();
		ResetAnimation();
		StartCoroutine (ArrowAnimationHandler ());
	}

	public void StopAnimation(){
		StopAllCoroutines ();
		ResetAnimation ();
	}

	public void ResetAnimation(){
		for (int i = 0; i < lineArrows.Length; i++) {
			lineArrows [i].transform.localPosition = positions [i];
			UpdateColor (i);
		}
	}

	public void UpdateColor (int index){
		// Fraction of the path covered, from 0 at the first position to 1 at the last.
		float progress = (totalDist - Vector3.Distance (lineArrows [index].transform.localPosition, positions [lineArrows.Length - 1])) /totalDist * 1;

		Vector4 resultColor;

		// Below 0.5 the colour only moves part way toward midColor; above it, that blend is pulled
		// toward targetColor and reaches it at 1. At 0.75: 75% toward midColor, then halfway to
		// targetColor.
		if (progress >= 0.5f) {
			resultColor = Vector4.Lerp (Vector4.Lerp (startColor, midColor, progress), targetColor, (progress - 0.5f) * 2);
		} else {
			resultColor = Vector4.Lerp (startColor, midColor, progress);
		}


		Material material = lineArrows [index].GetComponent<Image> ().material;
		material.SetFloat ("_Hue", resultColor.x);
		material.SetFloat ("_Saturation", resultColor.y);
		material.SetFloat ("_Brightness", resultColor.z);
		material.SetFloat ("_Contrast", resultColor.w);

	}
}
}
