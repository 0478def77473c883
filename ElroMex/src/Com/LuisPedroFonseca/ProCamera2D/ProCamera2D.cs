/*
 * Shared camera enums, small value structs and extension-point interfaces. Every enum member is
 * given an explicit integer, so reordering members leaves the stored numbers unchanged. The
 * structs group the following: a vertical and horizontal collision flag for each of four corners;
 * a shake layer's frequency range and amplitudes; optional numeric boundaries, each gated by its
 * own flag under a master flag; and four corner raycast origins. The six interfaces are hooks that
 * take the frame's deltaTime. Two run actions before and after a move, two return a replacement
 * position or size, and two return an adjusted position delta or size delta. Each one exposes its
 * own settable integer order.
 */
using UnityEngine;
using Com.LuisPedroFonseca.ProCamera2D;
using UnityEngine.SceneManagement;
using System;

namespace Com.LuisPedroFonseca.ProCamera2D
{
	#region Enums
	public enum UpdateType
	{
		LateUpdate = 0,
		FixedUpdate = 1,
		ManualUpdate = 2
	}

	public enum AutoScaleMode
	{
		None = 0,
		Floor = 1,
		Ceil = 2,
		Round = 3
	}

	public enum ContentFitterMode
	{
		AspectRatio = 0,
		FixedWidth = 1,
		FixedHeight = 2
	}

	public enum EaseType
	{
		EaseInOut = 0,
		EaseOut = 1,
		EaseIn = 2,
		Linear = 3
	}

	public enum FollowMode
	{
		BothAxis = 0,
		HorizontalAxis = 1,
		VerticalAxis = 2
	}

	public enum MovementAxis
	{
		XY = 0,
		XZ = 1,
		YZ = 2
	}

	public enum TransitionFXDirection
	{
		Horizontal = 0,
		Vertical = 1
	}

	public enum TransitionFXSide
	{
		Left = 0,
		Right = 1,
		Up = 2,
		Down = 3
	}

	public enum TransitionsFXShaders
	{
		Fade = 0,
		Circle = 1,
		Shutters = 2,
		Wipe = 3,
		Blinds = 4,
		Texture = 5
	}

	public enum TriggerRailsMode
	{
		Disable = 0,
		Enable = 1
	}

	public enum TriggerShape
	{
		CIRCLE = 0,
		RECTANGLE = 1
	}
	#endregion

	#region Structs
	/// <summary>
	/// A vertical and a horizontal flag for each corner, eight booleans in all, all false in a
	/// default instance.
	/// </summary>
	public struct CameraCollisionState
	{
		public bool VTopLeft;
		public bool HTopLeft;
		public bool VTopRight;
		public bool HTopRight;
		public bool VBottomLeft;
		public bool HBottomLeft;
		public bool VBottomRight;
		public bool HBottomRight;
	}

	[Serializable]
	public struct ConstantShakeLayer
	{
		[MinMaxSlider(0.001f, 10f)]
		public Vector2 Frequency;
		/// <summary>
		/// Range only limits the inspector slider to 0–100; code can still assign any float.
		/// </summary>
		[Range(0f, 100f)]
		public float AmplitudeHorizontal;
		[Range(0f, 100f)]
		public float AmplitudeVertical;
		[Range(0f, 100f)]
		public float AmplitudeDepth;
	}

	/// <summary>
	/// Each boundary value is paired with a flag of its own, and UseNumericBoundaries sits above
	/// all four.
	/// </summary>
	public struct NumericBoundariesSettings
	{
		public bool UseNumericBoundaries;
		public bool UseTopBoundary;
		public float TopBoundary;
		public bool UseBottomBoundary;
		public float BottomBoundary;
		public bool UseLeftBoundary;
		public float LeftBoundary;
		public bool UseRightBoundary;
		public float RightBoundary;
	}

	public struct RaycastOrigins
	{
		public Vector3 TopRight;
		public Vector3 TopLeft;
		public Vector3 BottomRight;
		public Vector3 BottomLeft;
	}
	#endregion

	#region Interfaces
	public interface IPreMover
	{
		int PrMOrder { get; set; }
		void PreMove( float deltaTime );
	}	

	/// <summary>
	/// Receives the position computed so far and returns the one to use instead.
	/// </summary>
	public interface IPositionOverrider
	{
		int POOrder { get; set; }
		Vector3 OverridePosition(float deltaTime, Vector3 originalPosition);
	}

	/// <summary>
	/// Receives the movement delta and returns an adjusted delta rather than a final position.
	/// </summary>
	public interface IPositionDeltaChanger
	{
		int PDCOrder { get; set; }
		Vector3 AdjustDelta(float deltaTime, Vector3 originalDelta);
	}
    
	public interface ISizeOverrider
	{
		int SOOrder { get; set; }
        float OverrideSize(float deltaTime, float originalSize);
	}

	public interface ISizeDeltaChanger
	{
		int SDCOrder { get; set; }
        float AdjustSize(float deltaTime, float originalDelta);
	}

	public interface IPostMover
	{
		int PMOrder { get; set; }
		void PostMove( float deltaTime );
	}	
	#endregion
}
