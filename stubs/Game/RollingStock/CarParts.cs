// Stand-in for the game: car parts the mod finds or swaps (RollingStock.Coupler, Wheelset, IBrakeAnimator).
using Model;
using UnityEngine;

namespace RollingStock
{
    /// <summary>The coupler at one end of a car.</summary>
    public class Coupler : MonoBehaviour
    {
        public Car.End end;
    }

    /// <summary>A part whose brake shoes the car animates.</summary>
    public interface IBrakeAnimator
    {
    }

    /// <summary>A truck: a frame with its wheelsets, sounding its wheel clack as its car runs.</summary>
    public class Wheelset : MonoBehaviour, IBrakeAnimator
    {
        public Object wheelClackProfile;
        public Car car;

        public void Configure(Object clackProfile, Car car)
        {
            wheelClackProfile = clackProfile;
            this.car = car;
        }
    }
}
