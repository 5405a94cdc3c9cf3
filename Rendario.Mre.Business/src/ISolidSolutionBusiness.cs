/*
 * Contract for listing, creating, updating and deleting solid solutions, where create and update
 * also take a palette, plus a check whether a name is already used.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Mre.Business
{

    public interface ISolidSolutionBusiness
    {   
        List<SolidSolution> GetAll();
        SolidSolution CreateSolidSolution(SolidSolution solidSol, Palette palette);
        void DeleteSolidSolution(SolidSolution solidSolution);
        void UpdateSolidSolution(SolidSolution solidSolution, Palette palette);
        bool NameExists(string solidSolutionName);

    }
}
