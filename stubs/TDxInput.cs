// Stand-in for the 3D motion controller's driver API (namespace TDx.TDxInput): the device and its driver are not
// here. It holds only what the plug-in calls; its driver side (Driver) delivers readings and button presses, typed
// in the example host or made by the tests, to each connected Device.
using System;
using System.Collections.Generic;

namespace TDx.TDxInput
{
	public class Vector3D
	{
		public double X, Y, Z;

		public double Length
		{
			get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
			set
			{
				double length = Length;
				if (length == 0)
					return;
				X *= value / length;
				Y *= value / length;
				Z *= value / length;
			}
		}
	}

	public class AngleAxis
	{
		// The unit axis of the rotation, and the angle about it.
		public double X, Y, Z;
		public double Angle { get; set; }
	}

	public class Sensor
	{
		internal Vector3D translation = new Vector3D();
		internal AngleAxis rotation = new AngleAxis();

		public Vector3D Translation { get { return new Vector3D { X = translation.X, Y = translation.Y, Z = translation.Z }; } }
		public AngleAxis Rotation { get { return new AngleAxis { X = rotation.X, Y = rotation.Y, Z = rotation.Z, Angle = rotation.Angle }; } }

		public event Action SensorInput;

		internal void Input() { if (SensorInput != null) SensorInput(); }
	}

	public class Keyboard
	{
		// The controller's two buttons, numbered from 1.
		public int Keys { get { return 2; } }

		public string GetKeyLabel(int key) { return "Button " + key; }

		public event Action<int> KeyDown;
		public event Action<int> KeyUp;

		internal void Key(int key, bool down)
		{
			Action<int> handler = down ? KeyDown : KeyUp;
			if (handler != null)
				handler(key);
		}
	}

	public class Device
	{
		public int Type { get { return 6; } }
		public Sensor Sensor { get; } = new Sensor();
		public Keyboard Keyboard { get; } = new Keyboard();

		// The argument is reserved.
		public event Action<int> DeviceChange;

		// Connects to the driver, which reports the device's arrival.
		public void Connect()
		{
			lock (Driver.Devices)
				Driver.Devices.Add(this);
			if (DeviceChange != null)
				DeviceChange(0);
		}
	}

	// The driver side: what the controller does, delivered to each connected Device.
	public static class Driver
	{
		public static readonly List<Device> Devices = new List<Device>();

		// One reading: a translation, and a rotation vector whose length is the angle and whose direction the axis.
		public static void Move(double tx, double ty, double tz, double rx, double ry, double rz)
		{
			double angle = Math.Sqrt(rx * rx + ry * ry + rz * rz);
			foreach (Device device in Connected())
			{
				device.Sensor.translation = new Vector3D { X = tx, Y = ty, Z = tz };
				device.Sensor.rotation = angle == 0 ? new AngleAxis() : new AngleAxis { X = rx / angle, Y = ry / angle, Z = rz / angle, Angle = angle };
				device.Sensor.Input();
			}
		}

		public static void Key(int key, bool down)
		{
			foreach (Device device in Connected())
				device.Keyboard.Key(key, down);
		}

		private static Device[] Connected()
		{
			lock (Devices)
				return Devices.ToArray();
		}
	}
}
