/*
 * Three course overview modes with fixed numeric values 0 to 2.
 */
namespace DordeVio.Models
{
    public enum CourseOverviewView
    {
        Admin = 0,
        MyDepartment = 1,
        MyEmployees = 2
    }

}
