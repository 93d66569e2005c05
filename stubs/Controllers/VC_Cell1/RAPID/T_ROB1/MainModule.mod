MODULE MainModule
    ! Picks parts from the feeder and places them on the conveyor.
    CONST robtarget pHome:=[[364,0,594],[0.5,0,0.866025,0],[0,0,0,0],[9E+09,9E+09,9E+09,9E+09,9E+09,9E+09]];
    CONST robtarget pPick:=[[420,-120,180],[0,0,1,0],[-1,0,-1,0],[9E+09,9E+09,9E+09,9E+09,9E+09,9E+09]];
    PERS tooldata tGripper:=[TRUE,[[0,0,120],[1,0,0,0]],[0.8,[0,0,60],[1,0,0,0],0,0,0]];
    PERS num nCycles:=1532;
    VAR num nPartsOnConveyor{3}:=[4,0,2];
    VAR bool bFeederReady:=FALSE;

    PROC main()
        MoveJ pHome,v1000,z50,tGripper;
        WHILE TRUE DO
            PickPart;
            nCycles:=nCycles+1;
        ENDWHILE
    ENDPROC

    PROC PickPart()
        WaitUntil bFeederReady;
        MoveL Offs(pPick,0,0,100),v500,z10,tGripper;
        MoveL pPick,v100,fine,tGripper;
        MoveL Offs(pPick,0,0,100),v500,z10,tGripper;
    ENDPROC
ENDMODULE
