// Stand-in for the game's Il2CppScheduleOne.Employees: employees (paid daily, assigned to a property,
// idle or waiting outside) by kind, with their work limits, and the manager that hires them. Hiring
// needs room at the property (fewer employees than its EmployeeCapacity).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Tools;
using UnityEngine;

namespace Il2CppScheduleOne.Employees
{
    public enum EEmployeeType
    {
        Botanist,
        Handler,
        Chemist,
        Cleaner,
    }

    public class Employee : NPC
    {
        public EEmployeeType EmployeeType;
        public float DailyWage = 100f;
        public bool PaidForToday { get; set; }
        public bool IsIdle { get; set; }
        public bool IsWaitingOutside { get; set; }
        public Property.Property AssignedProperty { get; set; }
        public WaitOutsideBehaviour WaitOutside;
        public FloatStack WorkSpeedController = new FloatStack(1f);

        public float CurrentWorkSpeed => WorkSpeedController.Value;

        public void SetIsPaid() => PaidForToday = true;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetIdle(bool idle) => IsIdle = idle;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetWaitOutside(bool wait) => IsWaitingOutside = wait;

        /// <summary>Moves the employee to the property's staff.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AssignProperty(Property.Property prop)
        {
            AssignedProperty?.Employees.Remove(this);
            AssignedProperty = prop;
            if (prop != null && !prop.Employees.Contains(this)) prop.Employees.Add(this);
        }

        /// <summary>Transfers the employee to the property with that code.</summary>
        public void SendTransfer(string propertyCode)
        {
            foreach (var p in Property.Property.Properties)
                if (p != null && p.PropertyCode == propertyCode) { AssignProperty(p); return; }
        }
    }

    public class Botanist : Employee
    {
        public int MaxAssignedPots = 8;
        public BotanistConfiguration configuration = new BotanistConfiguration();
    }

    public class Chemist : Employee
    {
        public ChemistConfiguration configuration = new ChemistConfiguration();
    }

    public class Packager : Employee
    {
        public int MaxAssignedStations = 3;
        public PackagerConfiguration configuration = new PackagerConfiguration();
    }

    public class Cleaner : Employee
    {
        public CleanerConfiguration configuration = new CleanerConfiguration();
    }

    public class EmployeeManager : NetworkSingleton<EmployeeManager>
    {
        public Il2CppSystem.Collections.Generic.List<Employee> AllEmployees = new Il2CppSystem.Collections.Generic.List<Employee>();

        /// <summary>Hires an employee of that kind at the property, when it has room; null when it is full.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Employee CreateEmployee_Server(Property.Property property, EEmployeeType type, string firstName, string lastName)
        {
            if (property == null || property.Employees.Count >= property.EmployeeCapacity) return null;
            var go = new GameObject(firstName + " " + lastName);
            Employee employee = type switch
            {
                EEmployeeType.Botanist => go.AddComponent<Botanist>(),
                EEmployeeType.Handler => go.AddComponent<Packager>(),
                EEmployeeType.Chemist => go.AddComponent<Chemist>(),
                _ => go.AddComponent<Cleaner>(),
            };
            employee.EmployeeType = type;
            employee.ID = firstName.ToLowerInvariant() + "_" + lastName.ToLowerInvariant();
            employee.FirstName = firstName;
            employee.LastName = lastName;
            employee.AssignProperty(property);
            AllEmployees.Add(employee);
            return employee;
        }
    }
}
