MODULE Welding
    ! Welds the two seams of a bracket on the positioner.
    RECORD seamdata
        string name;
        num length;
        num speed;
    ENDRECORD
    CONST robtarget pSeam1Start:=[[1210,-240,860],[0.0436,0,0.999,0],[-1,0,-1,0],[9E+09,9E+09,9E+09,9E+09,9E+09,9E+09]];
    CONST robtarget pSeam1End:=[[1210,160,860],[0.0436,0,0.999,0],[0,0,-1,0],[9E+09,9E+09,9E+09,9E+09,9E+09,9E+09]];
    PERS tooldata tTorch:=[TRUE,[[130.5,0,402.3],[0.9659,0,0.2588,0]],[2.1,[20,0,150],[1,0,0,0],0,0,0]];
    PERS wobjdata wobjStation:=[FALSE,TRUE,"STN_1",[[0,0,0],[1,0,0,0]],[[0,0,250],[1,0,0,0]]];
    PERS seamdata sdSeams{2}:=[["Seam1",400,12],["Seam2",260,10]];
    PERS num nWelded:=48211;

    PROC main()
        WeldSeam1;
        nWelded:=nWelded+1;
    ENDPROC

    PROC WeldSeam1()
        MoveJ Offs(pSeam1Start,0,0,50),v1000,z20,tTorch\WObj:=wobjStation;
        MoveL pSeam1Start,v200,fine,tTorch\WObj:=wobjStation;
        MoveL pSeam1End,v20,fine,tTorch\WObj:=wobjStation;
        MoveL Offs(pSeam1End,0,0,50),v500,z20,tTorch\WObj:=wobjStation;
    ENDPROC
ENDMODULE
