/*
 * Index takes participant roles from the ParticipantRole repository of the unit of work passed to
 * the constructor and renders them as the default view's model.
 */
using System.Web.Mvc;
using Dramevan.Poco;
using Dramevan.Repositories.Interfaces;


namespace Dramevan.Web.Controllers
{
    public class ParticipantRoleController : Controller
    {

        private IUnitOfWork _unitOfWork;

        public ParticipantRoleController(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public ActionResult Index()
        {
            return View(_unitOfWork.ParticipantRole.Get());
        }
    }
}
