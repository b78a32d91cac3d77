// Stand-in for the game's Il2CppScheduleOne.Property: properties (with their loading docks, staff, idle
// spots and placed items), businesses that launder cash, and their laundering operations. The host fills
// the static lists. A laundering operation takes a day (1440 game minutes), the plain figure.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> Properties = new Il2CppSystem.Collections.Generic.List<Property>();
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new Il2CppSystem.Collections.Generic.List<Property>();

        public string PropertyName;
        public string PropertyCode;
        public int EmployeeCapacity = 10;
        public Il2CppReferenceArray<Transform> EmployeeIdlePoints = new Il2CppReferenceArray<Transform>(0);
        public Il2CppReferenceArray<LoadingDock> LoadingDocks = new Il2CppReferenceArray<LoadingDock>(0);
        public Il2CppSystem.Collections.Generic.List<Employee> Employees = new Il2CppSystem.Collections.Generic.List<Employee>();
        public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableItems = new Il2CppSystem.Collections.Generic.List<BuildableItem>();

        public int LoadingDockCount => LoadingDocks.Length;
    }

    public class Business : Property
    {
        public static Il2CppSystem.Collections.Generic.List<Business> Businesses = new Il2CppSystem.Collections.Generic.List<Business>();
        public static Il2CppSystem.Collections.Generic.List<Business> OwnedBusinesses = new Il2CppSystem.Collections.Generic.List<Business>();

        public float LaunderCapacity = 1000f;
        public Il2CppSystem.Collections.Generic.List<LaunderingOperation> LaunderingOperations = new Il2CppSystem.Collections.Generic.List<LaunderingOperation>();

        public void StartLaunderingOperation(float amount, int minutesSinceStarted = 0) =>
            LaunderingOperations.Add(new LaunderingOperation(this, amount, minutesSinceStarted));
    }

    public class LaunderingOperation : Il2CppSystem.Object
    {
        public Business business;
        public float amount;
        public int minutesSinceStarted;
        public int completionTime_Minutes = 1440;

        public LaunderingOperation(Business business, float amount, int minutesSinceStarted)
        {
            this.business = business;
            this.amount = amount;
            this.minutesSinceStarted = minutesSinceStarted;
        }
    }

    public class LaunderingInterface : MonoBehaviour
    {
        public static int MinLaunderAmount = 10;
    }
}
