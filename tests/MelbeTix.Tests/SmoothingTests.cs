/*
 * Steps the smoothing types frame by frame at a fixed 0.05 s and checks the values they reach.
 * Each value eases toward its newest data point, and once there it moves on at the set
 * extrapolation speed. InterpolatedTransform applies its eased position and rotation to a
 * Transform.
 */
using MelbeTix.Util;
using UnityEngine;
using Xunit;

public class SmoothingTests
{
	public SmoothingTests()
	{
		// Every Update below advances by 0.05 s.
		Engine.RunFrame(0.05f);
	}

	[Fact]
	public void AFloatEasesFromItsInitialValue()
	{
		InterpolatedFloat f = new InterpolatedFloat(5, 10);
		Assert.Equal(5, f.Value);

		f.AddDataPoint(15);
		f.Update();
		// The first Update after a new data point still shows 5; the value reaches 10 on the
		// second and 15 on the fourth.
		Assert.Equal(5, f.Value);
		f.Update();
		Assert.Equal(10, f.Value);
		f.Update();
		f.Update();
		Assert.Equal(15, f.Value);

		f.SetExtrapolationSpeed(20);
		f.Update();
		// At a speed of 20 per second, one 0.05 s frame adds 1, so 15 becomes 16.
		Assert.Equal(16, f.Value);
	}

	[Fact]
	public void AVectorEasesThenFollowsItsExtrapolatedTarget()
	{
		InterpolatedVector v = new InterpolatedVector(new Vector3(1, 0, 0), 10);
		v.AddDataPoint(new Vector3(3, 0, 0));
		v.Update();
		v.Update();
		// After two frames the value is at (2, 0, 0), halfway from (1, 0, 0) to (3, 0, 0).
		Assert.True(v.Value == new Vector3(2, 0, 0));

		v.SetExtrapolationSpeed(new Vector3(0, 10, 0));
		v.Update();
		v.Update();
		// Two frames at 10 per second along y add 1, and x has reached its target of 3.
		Assert.True(v.Value == new Vector3(3, 1, 0));
	}

	[Fact]
	public void ATransformTakesTheEasedPoseAndRotationHoldsAtItsTarget()
	{
		Transform t = new Transform();
		InterpolatedTransform smooth = new InterpolatedTransform(t, 10);
		Quaternion turned = new Quaternion(0, 1, 0, 0);
		smooth.AddDataPoint(turned, new Vector3(0, 0, 4));
		smooth.SetVelocity(Vector3.zero);
		for (int i = 0; i < 4; i++)
			smooth.Update();

		// Four frames bring the position all the way to its target, and the rotation holds at its
		// own target.
		Assert.True(t.position == new Vector3(0, 0, 4));
		Assert.Equal(turned, t.rotation);
		Assert.Equal(1f, new InterpolatedQuaternion(turned, 10).Value.y);
	}
}
