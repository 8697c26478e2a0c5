namespace Dorsatec.Agora.Update
{
    using System;
    using System.Linq;
    using System.ServiceProcess;

    public static class MyExtensionService
    {
        //получение службы обмена DorsatecExchange
        public static ServiceController GetService()
        {
            return ServiceController.GetServices().Where(x => x.ServiceName == "DorsatecExchange").Single();
        }
        //старт службы с ожиданием отклика и проверкой на включенность
        public static void StartAndWaitService(this ServiceController serviceController)
        {
            try
            {
             serviceController.Start();
             serviceController.WaitForStatus(ServiceControllerStatus.Running);
            }
            catch
            {
                //ошибка запуска передаётся дальше, если служба так и не работает
                serviceController.Refresh();
                if (serviceController.Status != ServiceControllerStatus.Running) throw;
                Console.WriteLine("Служба уже включена");
            }

        }
        //остановка службы с ожиданием отклика и проверкой на выключенность 
        public static void StopAndWaitService(this ServiceController serviceController)
        {
            try
            {
            serviceController.Stop();
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            catch
            {
                //ошибка остановки передаётся дальше, если служба так и не остановлена
                serviceController.Refresh();
                if (serviceController.Status != ServiceControllerStatus.Stopped) throw;
                Console.WriteLine("Служба уже выключена");
            }
        }
    }
}
