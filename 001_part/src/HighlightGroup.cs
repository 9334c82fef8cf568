/*
 * Outlines one highlighted GameObject by recording draws into a camera command buffer that runs
 * after the skybox. Zenject calls Inject first, and Setup must then run to create the writer and
 * reader materials and attach the buffer. After that, SetHighlight replaces the buffer's contents
 * only when the target changes, and ClearHighlighted empties it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Zenject;

public class HighlightGroup
{
	[Serializable]
	public class Settings
	{
		public Material windMaterial;

		public Material normalMaterial;

		public Shader windReplacementShader;

		public Shader readerShader;

		public Shader writerShader;

		public int startingStencilCount;

		public int stencilLayer;

		public Color color;

		public float width;
	}

	private Material normalMaterialDraw;

	private Material normalMaterialRead;

	private Settings settings;

	private static readonly Dictionary<Mesh, Mesh> meshMaps = new Dictionary<Mesh, Mesh>();

	private Camera targetCamera;

	public GameObject prevHighlight;

	private CommandBuffer currentBuffer;

	[Inject]
	public void Inject(Settings settings, Camera targetCamera)
	{
		this.settings = settings;
		this.targetCamera = targetCamera;
	}

	public void Setup()
	{
		this.normalMaterialDraw = new Material(this.settings.writerShader);
		this.normalMaterialRead = new Material(this.settings.readerShader);
		this.normalMaterialRead.SetColor("_OutlineColor", this.settings.color);
		this.normalMaterialRead.SetFloat("_Outline", this.settings.width);
		this.currentBuffer = new CommandBuffer();
		// The buffer stays attached to the camera, so later Clear and DrawRenderer calls change
		// what it renders without re-adding it.
		this.targetCamera.AddCommandBuffer(CameraEvent.AfterSkybox, this.currentBuffer);
	}

	public void SetHighlight(GameObject highlighted)
	{
		if (!(highlighted == prevHighlight))
		{
			prevHighlight = highlighted;
			// Replaces any earlier draws, since the buffer is cleared here.
			currentBuffer.Clear();
			AddHighlight(highlighted);
		}
	}

	/// <summary>
	/// Draws every active, non-particle renderer that lacks IgnoreHighlight, first with the writer
	/// material and then with the reader material, so every writer draw precedes every reader draw.
	/// Calling this directly adds to the current buffer without clearing it.
	/// </summary>
	public void AddHighlight(GameObject highlighted)
	{
		Renderer[] renderers = highlighted.GetComponentsInChildren<Renderer>(includeInactive: true);
		for (int i = 0; i < renderers.Length; i++)
		{
			if (renderers[i].gameObject.activeInHierarchy && !renderers[i].GetComponent<IgnoreHighlight>() && !(renderers[i] is ParticleSystemRenderer))
			{
				currentBuffer.DrawRenderer(renderers[i], normalMaterialDraw);
			}
		}
		for (int j = 0; j < renderers.Length; j++)
		{
			if (renderers[j].gameObject.activeInHierarchy && !renderers[j].GetComponent<IgnoreHighlight>() && !(renderers[j] is ParticleSystemRenderer))
			{
				currentBuffer.DrawRenderer(renderers[j], normalMaterialRead);
			}
		}
	}

	public void ClearHighlighted()
	{
		prevHighlight = null;
		if (currentBuffer != null)
		{
			currentBuffer.Clear();
		}
	}
}
